/*
 * Model-version audit record for creating an estimate. An EstimateProperty names the property and
 * the column it maps to.
 */
using System;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("CreateEstimate")]
    public class CreateEstimateDto : ModelVersionDto
    {
        [XmlAttribute]
        public EstimateProperty? EstimateProperty { get; set; }
    }

    /// <summary>
    /// Two plain strings with no [Serializable] or root name of their own. They appear here as the
    /// EstimateProperty of CreateEstimateDto.
    /// </summary>
    public class EstimateProperty
    {
        [XmlAttribute]
        public string? PropertyName { get; set; }

        [XmlAttribute]
        public string? ColumnName { get; set; }
    }
}
