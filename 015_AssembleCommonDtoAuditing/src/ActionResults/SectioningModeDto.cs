/*
 * Viewer-tool record for sectioning mode. It holds a SectioningPlanesDto with one boolean for each
 * side of each axis, six flags in all.
 */
using System;
using System.Xml.Serialization;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("SectioningMode")]
    public class SectioningModeDto : EnableViewerToolDto
    {
        [XmlAttribute]
        public virtual SectioningPlanesDto? SectioningPlanes { get; set; }
    }

    [Serializable]
    [XmlRoot("SectioningPlanes")]
    public class SectioningPlanesDto
    {
        /// <summary>
        /// Each axis has separate positive and negative flags, so both sides can be set together.
        /// For example, XPositive and XNegative can both be true while the Y and Z flags stay
        /// false.
        /// </summary>
        [XmlAttribute]
        public virtual bool XPositive { get; set; }

        [XmlAttribute]
        public virtual bool XNegative { get; set; }

        [XmlAttribute]
        public virtual bool YPositive { get; set; }

        [XmlAttribute]
        public virtual bool YNegative { get; set; }

        [XmlAttribute]
        public virtual bool ZPositive { get; set; }

        [XmlAttribute]
        public virtual bool ZNegative { get; set; }
    }
}
