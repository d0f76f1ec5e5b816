/*
 * Visibility switch for one definition, serialized as XML attributes; Level uses
 * StringEnumConverter, so JSON carries the enum member name rather than its number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Xml.Serialization;

namespace Assemble.Public.Data.Users
{
    [XmlRoot("VisibilityToggle")]
    public class VisibilityToggle
    {
        [XmlAttribute]
        public string DefinitionName { get; set; }

        [XmlAttribute]
        public bool IsVisible { get; set; }

        [XmlAttribute]
        [JsonConverter(typeof(StringEnumConverter))]
        public VisibilityToggleLevel Level { get; set; }
    }
}
