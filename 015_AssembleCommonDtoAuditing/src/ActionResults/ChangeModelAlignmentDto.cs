/*
 * Identifies one model by id and name, which meets IAuditModel. It holds the model's alignment
 * change as a From/To pair of translation and rotation values.
 */
using System;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.Interfaces;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("ChangeModelAlignment")]
    public class ChangeModelAlignmentDto : IAuditModel
    {
        [XmlAttribute]
        public virtual int ModelId { get; set; }

        [XmlAttribute]
        public virtual string? ModelName { get; set; }

        [XmlAttribute]
        public virtual ModelAlignmentDto? Alignment { get; set; }
    }
}
