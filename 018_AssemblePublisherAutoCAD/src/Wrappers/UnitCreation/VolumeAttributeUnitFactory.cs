/*
 * Attribute unit factory for kVolume values that returns the label given to its constructor, so
 * the caller picks the volume unit name.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System.ComponentModel;

namespace Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;

public class VolumeAttributeUnitFactory : AutoCadAttributeUnitTypeFactory
{
  public VolumeAttributeUnitFactory( string unitsLabel )
  {
    _unitsLabel = unitsLabel;
  }

  protected override UnitType GetUnitType()
  {
    return UnitType.kVolume;
  }

  protected override string CreateWorker( PropertyDescriptor propertyDescriptor, object obj )
  {
    return _unitsLabel;
  }

  private readonly string _unitsLabel;
}
