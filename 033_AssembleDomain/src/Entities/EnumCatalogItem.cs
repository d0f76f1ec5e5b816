/*
 * Pairs an enumeration id with its text value as a data contract, so both fields serialize.
 */
using System.Runtime.Serialization;

namespace Assemble.Domain.Entities
{
    [DataContract]
    public class EnumCatalogItem
    {
        public EnumCatalogItem(int enumId, string value)
        {
            EnumId = enumId;
            Value = value;
        }

        [DataMember]
        public int EnumId { get; set; }

        [DataMember]
        public string Value { get; set; }

    }
}
