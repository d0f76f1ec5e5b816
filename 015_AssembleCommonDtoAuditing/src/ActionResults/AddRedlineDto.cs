/*
 * Audit record for a redline action, with only the viewer-tool fields.
 */
using System;
using System.Xml.Serialization;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("AddRedline")]
    public class AddRedlineDto : EnableViewerToolDto
    {
    }
}
