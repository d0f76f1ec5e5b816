/*
 * Shared-view audit record for a layout change, adding the chosen layout selection as a string.
 */
using System;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    [XmlRoot("ChangeViewLayout")]
    public class ChangeViewLayoutDto : SharedViewDto
    {
        [XmlAttribute]
        public string? Selection { get; set; }
    }
}
