/*
 * Metadata entry tied to its property type through PropertyTypeId, with a DisplayOrder for
 * ordering and ValueDefinitions stored as one raw string that this type does not parse.
 */
using System.Runtime.Serialization;

namespace Assemble.Public.Data
{
    public class AssemblePropertyTypeMetadata : PublicDataObject
    {
        [DataMember]
        public int PropertyTypeId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public int DisplayOrder { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string ValueDefinitions { get; set; }
    }
}
