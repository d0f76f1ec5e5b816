/*
 * Records, as a data contract, which enumeration id a column holds for one source item identified
 * by a long id.
 */
using System.Runtime.Serialization;

namespace Assemble.Domain.Entities
{
    [DataContract]
    public class EnumDataItem
    {
        public EnumDataItem(long sourceId, string columnName, int enumId)
        {
            SourceId = sourceId;
            ColumnName = columnName;
            EnumId = enumId;
        }

        [DataMember]
        public long SourceId { get; set; }

        [DataMember]
        public string ColumnName { get; set; }

        [DataMember]
        public int EnumId { get; set; }
    }
}
