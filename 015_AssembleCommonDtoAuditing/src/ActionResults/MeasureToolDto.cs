/*
 * Viewer-tool record for the measure tool, adding the measure mode as a string. AddMeasurementDto
 * extends it.
 */
using System;
using System.Xml.Serialization;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("MeasureTool")]
    public class MeasureToolDto : EnableViewerToolDto
    {
        [XmlAttribute]
        public virtual string? MeasureMode { get; set; }
    }
}
