/*
 * One pair of project model versions being compared. CompareVersionsDto and
 * ExportCompareVersionsDto each hold a sequence of these pairs.
 */
using System;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("CompareModelVersions")]
    public class CompareModelVersionsDto
    {
        public virtual ProjectModelVersionDto? Model1 { get; set; }
        public virtual ProjectModelVersionDto? Model2 { get; set; }
    }
}
