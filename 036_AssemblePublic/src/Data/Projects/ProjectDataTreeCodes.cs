/*
 * Follows the assembly code model for data tree codes: upload info, categories, and a tree of
 * codes whose list appears in JSON under assemblies. Each code also has a data tree id and an
 * orphan flag.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Assemble.Public.Data.Projects
{
    public class ProjectDataTreeCodes : PublicObject
    {
        public ProjectDataTreeCodes()
        {
            Info = new DataTreeCodesInfo();
        }

        public int ProjectId { get; set; }

        public DataTreeCodesInfo Info { get; set; }

        public IEnumerable<Category> Categories { get; set; }

        /// <summary>
        /// Uses the same JSON name, assemblies, as the assembly code list, so both shapes share
        /// that key.
        /// </summary>
        [JsonProperty(PropertyName = "assemblies")]
        public IEnumerable<DataTreeCode> List { get; set; }
    }

    public class DataTreeCodesInfo : PublicObject
    {
        public DataTreeCodesInfo()
        {
            UploadedBy = new DataTreeCodeUser();
        }

        public DateTime? UploadedOn { get; set; }

        public DataTreeCodeUser UploadedBy { get; set; }

        public string FileDescription
        {
            get
            {
                // With no upload date or no user, this returns the same default text as the
                // assembly code model.
                if (UploadedOn == null || UploadedBy == null)
                    return "Default Assembly Codes List";
                // The format matches the assembly code info: 12-hour time with AM or PM, and
                // separators taken from the current culture.
                return $"Last uploaded by {UploadedBy.Name} on {UploadedOn.Value:MM/dd/yyyy hh:mm tt}";
            }
        }

        public override string ToString()
        {
            return FileDescription;
        }
    }

    public class DataTreeCodeUser : PublicDataObject
    {
        public string Name { get; set; }

        public string Email { get; set; }
    }

    public class DataTreeCode : PublicObject
    {
        public string Key { get; set; }

        public string DataTreeId { get; set; }

        public string Description { get; set; }

        public string Title { get; set; }

        public IEnumerable<DataTreeCode> Children { get; set; }

        public int? CategoryId { get; set; }

        public int Level { get; set; }

        public Dictionary<string, object> ExtendedProperties { get; set; }

        public bool IsOrphan { get; set; }
    }
}
