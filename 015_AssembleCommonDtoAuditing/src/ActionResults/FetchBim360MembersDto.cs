/*
 * Holds a BIM 360 member count for auditing; XmlSerializer writes it as an attribute of a
 * FetchBim360Members root element.
 */
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [XmlRoot("FetchBim360Members")]
    [System.Serializable]
    public class FetchBim360MembersDto : BaseProjectObject
    {
        /// <summary>
        /// The count of BIM 360 members.
        /// </summary>
        [XmlAttribute]
        public int MemberCount { get; set; }
    }
}
