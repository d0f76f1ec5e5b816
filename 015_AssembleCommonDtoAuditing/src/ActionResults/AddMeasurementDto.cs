/*
 * Records a measurement taken with the measure tool. AddMeasurementDto adds one MeasureValuesDto
 * to the measure-tool record.
 */
using System;
using System.Xml.Serialization;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("AddMeasurement")]
    public class AddMeasurementDto : MeasureToolDto
    {
        [XmlAttribute]
        public virtual MeasureValuesDto? Measurement { get; set; }
    }

    [Serializable]
    [XmlRoot("MeasureValues")]
    public class MeasureValuesDto
    {
        /// <summary>
        /// The coordinates and length are strings rather than numbers, so any units or formatting
        /// are whatever the caller wrote.
        /// </summary>
        [XmlAttribute]
        public virtual string? X { get; set; }

        [XmlAttribute]
        public virtual string? Y { get; set; }

        [XmlAttribute]
        public virtual string? Z { get; set; }

        [XmlAttribute]
        public virtual string? Length { get; set; }
    }
}
