/*
 * Three plain records with parameterless constructors and settable properties. The role and
 * company records each hold an identifier string and a name, and the permissions record holds a
 * role string, two flags, and a user name and identifier.
 */
namespace Assemble.Public.Data.Issues
{
    public class Bim360Role
    {
        public Bim360Role()
        {

        }

        public string OxygenId
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }
    }

    public class Bim360Company
    {
        public Bim360Company()
        {

        }

        public string OxygenId
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }
    }

    public class Bim360Permissions
    {
        public Bim360Permissions() { }
        /// <summary>
        /// Role is a plain string, not a role record, so nothing here ties it to one.
        /// </summary>
        public string Role
        {
            get;
            set;
        }

        /// <summary>
        /// Both flags are false on a newly created record until set.
        /// </summary>
        public bool IsProjectAdmin
        {
            get;
            set;
        }
        public bool CanCreateIssues
        {
            get;
            set;
        }

        public string Bim360UserName
        {
            get;
            set;
        }

        public string Bim360UserOxygenId
        {
            get;
            set;
        }
    }
}
