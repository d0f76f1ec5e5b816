/*
 * Base property definition that maps a ColumnName to a display label and a type string, with flags
 * for hidden and static properties and an optional unit id; AssembleProperty extends it with
 * project scoping.
 */
using System.Runtime.Serialization;

namespace Assemble.Public.Data.Projects
{
    public class AssemblePropertyDefault 
    {
        public AssemblePropertyDefault()
        {

        }

        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public string ColumnName { get; set; }

        [DataMember]
        public string Display { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public bool IsHidden { get; set; }

        [DataMember]
        public int? UnitId { get; set; }

        [DataMember]
        public bool IsStatic { get; set; }

    }
}
