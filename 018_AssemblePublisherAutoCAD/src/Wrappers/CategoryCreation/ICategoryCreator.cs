/*
 * Recognizes DBObjects, names their category, and builds the AcadCategory within a BuildingWorks.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.AutoCAD.Wrappers.CategoryCreation;

public interface ICategoryCreator
{
  bool IsTypeSpecific { get; }
  bool CanCreate(DBObject dbObject);
  AcadCategory Create(DBObject dbObject, BuildingWorks buildingWorks);
  string GetCategoryName(DBObject dbObject);
}
