/*
 * View-level audit record for exporting a version comparison. It lists the compared pairs in the
 * same shape as CompareVersionsDto.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("ExportCompareVersions")]
    public class ExportCompareVersionsDto : BaseViewObject
    {
        [XmlAttribute]
        public virtual IEnumerable<CompareModelVersionsDto> Versions { get; set; }
    }
}
