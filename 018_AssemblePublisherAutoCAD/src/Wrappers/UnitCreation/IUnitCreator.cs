namespace Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;

/// <summary>
/// Finds the unit of a value, either from the property's unit attribute or from the value itself.
/// </summary>
public interface IUnitCreator : IAttributeUnitCreator, IPropertyValueUnitCreator
{
}
