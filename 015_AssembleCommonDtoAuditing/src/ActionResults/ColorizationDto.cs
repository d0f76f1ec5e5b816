/*
 * Base for the colorization records: the project fields plus the id and name of the property
 * involved, both kept as strings.
 */
using System;
using System.Xml.Serialization;
using Assemble.Common.Dto.Auditing.Interfaces;
using Assemble.Common.Dto.Auditing.ObjectResults;

namespace Assemble.Common.Dto.Auditing.ActionResults
{
    [Serializable]
    public class ColorizationDto : BaseProjectObject
    {
        [XmlAttribute]
        public string? PropertyId { get; set; }

        [XmlAttribute]
        public string? PropertyName { get; set; }
    }
}
