/*
 * Viewer-document audit record that carries only the project fields inherited from
 * BaseProjectObject.
 */
using System;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("ViewerDocument")]
    public class BaseViewerDocumentDto : BaseProjectObject
    {
    }
}
