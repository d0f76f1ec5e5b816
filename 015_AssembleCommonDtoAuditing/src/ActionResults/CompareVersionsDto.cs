/*
 * View-level audit record for a version comparison. It holds one CompareModelVersionsDto pair per
 * compared model, the same shape the export record uses.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("CompareVersions")]
    public class CompareVersionsDto : BaseViewObject
    {
        [XmlAttribute]
        public virtual IEnumerable<CompareModelVersionsDto> Versions { get; set; }
    }
}
