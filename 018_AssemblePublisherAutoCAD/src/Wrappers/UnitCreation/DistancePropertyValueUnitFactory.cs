/*
 * Matches property values whose unit type is "Length", but CreateWorker returns null as the label.
 */
namespace Assemble.Publisher.AutoCAD.Wrappers.UnitCreation;

public class DistancePropertyValueUnitFactory : AutoCadPropertyValueUnitTypeFactory
{
  protected override string GetUnitType()
  {
    return "Length";
  }

  protected override string CreateWorker( object obj )
  {
    return null;
  }
}
