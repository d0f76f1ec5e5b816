/*
 * Selectable property type: a display name, a type string and an optional dimension type id.
 */
using System.Runtime.Serialization;

namespace Assemble.Public.Data
{
    public class PropertyTypeOption
    {
        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public int? DimensionTypeId { get; set; }
    }

}
