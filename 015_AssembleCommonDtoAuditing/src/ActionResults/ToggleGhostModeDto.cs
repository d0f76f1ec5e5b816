/*
 * Viewer-tool record for ghost mode, with no extra fields.
 */
using System;
using System.Xml.Serialization;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("ToggleGhostMode")]
    public class ToggleGhostModeDto : EnableViewerToolDto
    {
    }
}
