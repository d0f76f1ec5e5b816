/*
 * Viewer-tool record for explode mode, adding the explode amount as an integer.
 */
using System;
using System.Xml.Serialization;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("ToggleExplodeMode")]
    public class ToggleExplodeModeDto : EnableViewerToolDto
    {
        [XmlAttribute]
        public virtual int ExplodeValue { get; set; }
    }
}
