/*
 * Minimal model reference by id and name that implements IAuditModel. ViewDto lists these, and
 * SelectedVersionDto extends one with version details.
 */
using System;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.Interfaces;

namespace Assemble.Common.Dto.Auditing.ObjectResults
{
    [Serializable]
    [XmlRoot("SelectedModel")]
    public class SelectedModelDto : IAuditModel
    {
        [XmlAttribute]
        public virtual int ModelId { get; set; }

        [XmlAttribute]
        public virtual string? ModelName { get; set; }
    }
}
