/*
 * Project-level record wrapping one AssemblePropertyGroup, the counterpart of
 * GlobalPropertyGroupDto.
 */
using System;
using System.Xml.Serialization;
using Assemble.Public.Data.Projects;

namespace Assemble.Common.Dto.Auditing.ObjectResults
{
    [Serializable]
    [XmlRoot("PropertyGroup")]
    public class PropertyGroupDto : BaseProjectObject
    {
        [XmlAttribute]
        public AssemblePropertyGroup Group { get; set; }
    }
}
