/*
 * Describes a project-level property: display text, column name, ordering and group, hidden and
 * edit-panel flags, an optional tree id, a type name and a read-only flag. The lookup-values class
 * pairs one such property with a list of values.
 */
namespace Assemble.Public.Data.Details
{
    public class ProjectAssembleProperty
    {
        public int Id { get; set; }
        public string Display { get; set; }
        public string ColumnName { get; set; }
        public int DisplayOrder { get; set; }
        public string DisplayGroup { get; set; }
        public bool IsHidden { get; set; }
        public int? DataTreeId { get; set; }
        public bool ShowInEditPanel { get; set; }
        public string TypeName { get; set; }
        public bool ReadOnly { get; set; }
    }

    public class ProjectAssemblePropertyLookupValues
    {
        public ProjectAssembleProperty Property { get; set; }
        public System.Collections.Generic.List<object> Values { get; set; }
    }
}
