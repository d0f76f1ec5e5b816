/*
 * View-level audit record for a version export, listing each exported project model version.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("ExportVersions")]
    public class ExportVersionsDto : BaseViewObject
    {
        [XmlAttribute]
        public virtual IEnumerable<ProjectModelVersionDto> Versions { get; set; }
    }
}
