/*
 * Fallback creator that accepts every DBObject and names its category "Generic Models". It is not
 * type-specific, so CategoryBuilder never caches it, and any factory listed after it is never
 * reached.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.AutoCAD.Wrappers.CategoryCreation
{
    public class GenericCategoryFactory : ICategoryCreator
    {
        public bool IsTypeSpecific
        {
            get { return false; }
        }

        public bool CanCreate(DBObject dbObject)
        {
            return true;
        }

        public AcadCategory Create(DBObject dbObject, BuildingWorks buildingWorks)
        {
            return new AcadCategory(GetCategoryName(dbObject));
        }

        public string GetCategoryName(DBObject dbObject)
        {
            return "Generic Models";
        }
    }
}
