/*
 * Dimension type with a description, used by Unit and CustomPropertyDefinition.
 */
using System.Runtime.Serialization;

namespace Assemble.Public.Data
{
    public class DimensionType : PublicDataObject
    {
        [DataMember]
        public string Description { get; set; }

    }
}
