/*
 * Document-icon toggle record for the 3D viewer, storing a boolean State.
 */
using System;
using System.Xml.Serialization;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("ToggleDocumentIconsViewer3D")]
    public class ToggleDocumentIconsViewer3DDto : BaseToggleDocumentIconDto
    {
        [XmlAttribute]
        public virtual bool State { get; set; }
    }
}
