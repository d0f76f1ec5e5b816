/*
 * Records which snapshot became an issue's cover image, with SnapshotId written as an attribute of
 * a ChangeIssueCoverImage root.
 */
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [XmlRoot("ChangeIssueCoverImage")]
    [System.Serializable]
    public class ChangeIssueCoverImageDto : BaseProjectObject
    {
        [XmlAttribute]
        public int SnapshotId { get; set; }
    }
}
