/*
 * Project-level record of the drive panel being toggled, with a boolean State.
 */
using System;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("ToggleDrivePanel")]
    public class ToggleDrivePanelDto : BaseProjectObject
    {
        [XmlAttribute]
        public bool State { get; set; }
    }
}
