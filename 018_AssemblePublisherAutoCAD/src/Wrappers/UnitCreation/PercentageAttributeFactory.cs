/*
 * Attribute unit factory that maps the kPercentage unit type to the fixed label "Percent",
 * whatever the property or object.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System.ComponentModel;

namespace Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;

public class PercentageAttributeFactory : AutoCadAttributeUnitTypeFactory
{
  protected override UnitType GetUnitType()
  {
    return UnitType.kPercentage;
  }

  protected override string CreateWorker( PropertyDescriptor propertyDescriptor, object obj )
  {
    return "Percent";
  }
}
