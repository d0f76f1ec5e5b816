/*
 * Data-tree record for a copy between projects. It adds the source project's id and name to the
 * inherited DataTreeDto fields.
 */
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    public class CopyProjectDataTreeDto : DataTreeDto
    {
        [XmlAttribute]
        public int FromProjectId { get; set; }

        [XmlAttribute]
        public string? FromProjectName { get; set; }
    }
}
