/*
 * Reports the unit label for angle-typed properties, based on the drawing's angle unit setting
 * fixed at construction.
 */
using System.ComponentModel;
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;

public class AngleAttributeUnitFactory : AutoCadAttributeUnitTypeFactory
{
    private readonly AngleUnits _aunits;

    public AngleAttributeUnitFactory(AngleUnits aunits)
    {
        _aunits = aunits;
    }

    protected override UnitType GetUnitType()
    {
        return UnitType.Angle;
    }

    protected override string CreateWorker(PropertyDescriptor propertyDescriptor, object obj)
    {
        // The three degree-based display formats all map to "Degrees" and Gradians maps to
        // "Gradians"; any other value, including Radians, yields "Radians". The property and the
        // object are not consulted.
        switch (_aunits)
        {
            case AngleUnits.DecimalDegrees:
            case AngleUnits.DegreesMinutesSeconds:
            case AngleUnits.SurveyorsUnits:
                return "Degrees";
            case AngleUnits.Gradians:
                return "Gradians";
            default:
                return "Radians";
        }
    }
}
