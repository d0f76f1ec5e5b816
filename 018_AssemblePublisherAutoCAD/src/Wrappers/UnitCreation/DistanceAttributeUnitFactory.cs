/*
 * Attribute unit factory for kDistance values that returns the label given to its constructor, so
 * the caller decides which length unit name is reported.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System.ComponentModel;

namespace Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;

public class DistanceAttributeUnitFactory : AutoCadAttributeUnitTypeFactory
{
  public DistanceAttributeUnitFactory( string unitsLabel )
  {
    _unitsLabel = unitsLabel;
  }

  protected override UnitType GetUnitType()
  {
    return UnitType.kDistance;
  }

  protected override string CreateWorker( PropertyDescriptor propertyDescriptor, object obj )
  {
    return _unitsLabel;
  }

  private readonly string _unitsLabel;
}
