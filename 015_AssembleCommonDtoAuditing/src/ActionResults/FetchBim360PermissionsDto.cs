using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    /// <summary>
    /// Root element "FetchBim360Permissions". CanCreateIssues is an attribute and
    /// IsBim360ProjectAdmin is an element.
    /// </summary>
    [XmlRoot("FetchBim360Permissions")]
    [System.Serializable]
    public class FetchBim360PermissionsDto : BaseProjectObject
    {
        /// <summary>
        /// This user can create BIM360 issues.
        /// </summary>
        [XmlAttribute]
        public bool CanCreateIssues { get; set; }

        /// <summary>
        /// This user is a BIM360 project administrator.
        /// </summary>
        public bool IsBim360ProjectAdmin { get; set; }
    }
}
