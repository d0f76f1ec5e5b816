/*
 * Attribute unit factory that maps the kCurrency unit type to the fixed label "US Dollars",
 * whatever the property or object.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System.ComponentModel;

namespace Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;

public class CurrencyAttributeUnitFactory : AutoCadAttributeUnitTypeFactory
{
  protected override UnitType GetUnitType()
  {
    return UnitType.kCurrency;
  }

  protected override string CreateWorker( PropertyDescriptor propertyDescriptor, object obj )
  {
    return "US Dollars";
  }
}
