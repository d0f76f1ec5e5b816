/*
 * Entity describing one assemble property column of a project: column and display names, type,
 * visibility flags, optional unit, data tree and parent ids, and how the column is defined.
 */
using Assemble.Domain.Core;

namespace Assemble.Domain.Entities;

public class AssembleProperty : EntityObject
{
    public string ColumnName { get; set; }

    public string Display { get; set; }

    public string Type { get; set; }

    public bool IsVisible { get; set; }

    public int ProjectId { get; set; }

    public bool IsHidden { get; set; }

    public int? UnitId { get; set; }

    public int? DataTreeId { get; set; }

    public int? ParentId { get; set; }

    public ColumnDefinitionType ColumnDefinitionType { get; set; }

    public string ColumnDefinition { get; set; }

    public bool ShowInEditPanel { get; set; }

    public bool IsStatic { get; set; }
}
