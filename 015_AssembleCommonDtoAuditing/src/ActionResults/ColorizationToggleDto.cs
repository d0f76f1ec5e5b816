/*
 * Colorization record for switching colorization on or off. It lists the affected model versions
 * as ModelVersionSlim entries and holds the Enabled flag.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.Interfaces;

using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [XmlRoot("ColorizationToggle")]
    public class ColorizationToggleDto : ColorizationDto
    {
        [XmlAttribute]
        public List<ModelVersionSlim>? Model { get; set; }
        [XmlAttribute]
        public bool Enabled { get; set; }
    }
}
