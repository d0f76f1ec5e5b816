/*
 * Flat carrier of the same column-definition fields as ProjectAssembleProperty. It holds the type
 * name as a plain string, adds IsStatic, and fixes Source at AssembleCustom.
 */
using Assemble.Domain.Entities;

namespace Assemble.Domain.BusinessObjects.ProjectAssembleProperties
{
    public class ProjectAssemblePropertyDataObject
    {
        public int Id { get; set; }

        public string Display { get; set; }

        public string ColumnName { get; set; }

        public int DisplayOrder { get; set; }

        public string DisplayGroup { get; set; }

        public bool IsHidden { get; set; }

        public int ProjectId { get; set; }

        public string Type { get; set; }

        public bool IsStatic { get; set; }

        public int? DataTreeId { get; set; }

        public int? ParentId { get; set; }

        public ColumnDefinitionType ColumnDefinitionType { get; set; }

        public string ColumnDefinition { get; set; }

        public bool ShowInEditPanel { get; set; }

        /// <summary>
        /// Computed, so it is always AssembleCustom and has no setter.
        /// </summary>
        public PropertySource Source => PropertySource.AssembleCustom;

        public string Format { get; set; }

        public string Alignment { get; set; }

        public Unit Unit { get; set; }

        public Unit SourceUnit { get; set; }
        public virtual string DataType { get; set; }
    }
}
