/*
 * Two entity shapes: a tree-code column definition with its name, data type, display text and
 * uniqueness, and a link row that ties a tree code to a column by id.
 */
using Assemble.Domain.Core;

namespace Assemble.Domain.Entities
{
    public class TreeCodeColumn : EntityObject
    {
        public string ColumnName { get; set; }
        public string DataType { get; set; }
        public string Display { get; set; }
        public bool IsUnique { get; set; }
        public int? InheritedFrom {get; set; }
    }

    public class TreeCodeColumnBase : EntityObject
    {
        public int TreeCodeId { get; set; }
        public int ColumnId { get; set; }
        public int? InheritedFrom { get; set; }
    }
}
