/*
 * Supplies the unit label for area-typed properties; the label is fixed at construction and
 * returned for every matching property, whatever the property or object.
 */
using System.ComponentModel;
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;

public class AreaAttributeUnitFactory : AutoCadAttributeUnitTypeFactory
{
    private readonly string _unitsLabel;

    public AreaAttributeUnitFactory(string unitsLabel)
    {
        _unitsLabel = unitsLabel;
    }

    protected override UnitType GetUnitType()
    {
        return UnitType.Area;
    }

    protected override string CreateWorker(PropertyDescriptor propertyDescriptor, object obj)
    {
        return _unitsLabel;
    }
}
