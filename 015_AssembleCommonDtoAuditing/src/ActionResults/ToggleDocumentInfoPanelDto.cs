/*
 * Project-level record of the document info panel being toggled, with a boolean State. Unlike the
 * icon toggles, it builds on project fields rather than view fields.
 */
using System;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("ToggleDocumentInfoPanel")]
    public class ToggleDocumentInfoPanelDto : BaseProjectObject
    {
        [XmlAttribute]
        public bool State { get; set; }
    }
}
