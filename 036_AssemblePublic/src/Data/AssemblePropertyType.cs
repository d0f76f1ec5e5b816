/*
 * Property type with a name and a display name, carrying a list of AssemblePropertyTypeMetadata
 * entries; its Id comes from PublicDataObject.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Assemble.Public.Data
{
    public class AssemblePropertyType : PublicDataObject
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public List<AssemblePropertyTypeMetadata> Metadata { get; set; }
    }
}
