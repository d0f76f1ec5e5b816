/*
 * Viewer-tool audit record for a switch of render style. It keeps the old and new styles, each
 * wrapped in a RenderStyleDto whose single Style string is free text.
 */
using System;
using System.Xml.Serialization;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("ChangeRenderStyle")]
    public class ChangeRenderStyleDto : EnableViewerToolDto
    {
        [XmlAttribute]
        public virtual RenderStyleDto? From { get; set; }

        [XmlAttribute]
        public virtual RenderStyleDto? To { get; set; }
    }

    [Serializable]
    [XmlRoot("RenderStyle")]
    public class RenderStyleDto
    {
        [XmlAttribute]
        public virtual string? Style { get; set; }
    }
}
