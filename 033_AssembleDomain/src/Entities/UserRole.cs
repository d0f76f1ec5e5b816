/*
 * Links a user to a role on one project. ProjectName is carried alongside but is not mapped to a
 * column.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;


namespace Assemble.Domain.Entities
{
    [DataContract]
    public class UserRole
    {
        #region Properties
        [DataMember]
        public virtual int Id { get; set; }
        public virtual int UserId { get; set; }

        [DataMember]
        public virtual User User { get; set; }

        [DataMember]
        public virtual Role Role { get; set; }
        public virtual int ProjectId { get; set; }
        [NotMapped]
        public virtual string ProjectName { get; set; }
        #endregion

        /// <summary>
        /// Grants access by project id alone, whichever role is held.
        /// </summary>
        public virtual bool CanAccessProject(int projectId)
        {
            return ProjectId == projectId;
        }

        public virtual bool IsNew { get; set; }
    }
}
