/*
 * Adds a Copy extension method for AssembleProperty.
 */
namespace Assemble.Domain.Entities;

public static class AssemblePropertyExtension
{
    /// <summary>
    /// Builds a new instance and assigns each member by hand, keeping the same Id. A member added
    /// to AssembleProperty is not copied until it is listed here. A null source throws
    /// NullReferenceException.
    /// </summary>
    public static AssembleProperty Copy(this AssembleProperty _property)
    {
        var copyProperty = new AssembleProperty()
        {
            Id = _property.Id,
            Display = _property.Display,
            ColumnName = _property.ColumnName,
            Type = _property.Type,
            IsVisible = _property.IsVisible,
            ProjectId = _property.ProjectId,
            IsHidden = _property.IsHidden,
            UnitId = _property.UnitId,
            DataTreeId = _property.DataTreeId,
            ParentId = _property.ParentId,
            ColumnDefinitionType = _property.ColumnDefinitionType,
            ColumnDefinition = _property.ColumnDefinition,
            ShowInEditPanel = _property.ShowInEditPanel,
            IsStatic = _property.IsStatic
        };
        return copyProperty;
    }
}
