/*
 * Document-icon toggle record for the 2D viewer, storing a boolean State.
 */
using System;
using System.Xml.Serialization;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("ToggleDocumentIconsViewer2D")]
    public class ToggleDocumentIconsViewer2DDto : BaseToggleDocumentIconDto
    {
        [XmlAttribute]
        public virtual bool State { get; set; }
    }
}
