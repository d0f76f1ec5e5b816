/*
 * Shared base for the 2D and 3D document-icon toggle records. It adds nothing to the view fields.
 */
using System;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("ViewerDocumentToggle")]
    public class BaseToggleDocumentIconDto : BaseViewObject
    {
    }
}
