/*
 * A selected model extended with a version id, name and number. It implements IAuditModelVersion
 * on top of the IAuditModel fields from SelectedModelDto, and ChangeVersionsDto lists these.
 */
using System;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.Interfaces;
using Assemble.Common.Dto.Auditing.ObjectResults;


namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("SelectedVersion")]
    public class SelectedVersionDto : SelectedModelDto, IAuditModelVersion
    {
        [XmlAttribute]
        public virtual int ModelVersionId { get; set; }

        [XmlAttribute]
        public virtual string? ModelVersionName { get; set; }

        [XmlAttribute]
        public virtual int VersionNumber { get; set; }
    }
}
