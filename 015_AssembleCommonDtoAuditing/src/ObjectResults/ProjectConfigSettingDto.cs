/*
 * Model-level audit record carrying one ProjectConfigSetting alongside the fields inherited from
 * ModelDto.
 */
using System;
using System.Xml.Serialization;
using Assemble.Public.Data.Projects;

namespace Assemble.Common.Dto.Auditing.ObjectResults
{
    [Serializable]
    [XmlRoot("ProjectConfigSetting")]
    public class ProjectConfigSettingDto : ModelDto
    {
        [XmlAttribute]
        public virtual ProjectConfigSetting Setting { get; set; }
    }
}
