/*
 * Accepts objects whose runtime class name is exactly "MultiViewPart". It names the category from
 * the object's PartType, split by WrapperUtilities.SplitCamelCase. Being type-specific, it can be
 * cached by CategoryBuilder.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.AutoCAD.Wrappers.CategoryCreation
{
    public class MultiViewPartCategoryFactory : ICategoryCreator
    {
        public bool IsTypeSpecific
        {
            get { return true; }
        }

        public bool CanCreate(DBObject dbObject)
        {
            return dbObject.GetType().Name == "MultiViewPart";
        }

        public AcadCategory Create(DBObject dbObject, BuildingWorks buildingWorks)
        {
            return new AcadCategory(GetCategoryName(dbObject));
        }

        public string GetCategoryName(DBObject dbObject)
        {
            // PartType is read late-bound, so an object without that member throws a runtime
            // binder exception from here.
            dynamic item = dbObject;
            string partType = item.PartType.ToString();
            return WrapperUtilities.SplitCamelCase(partType);
        }
    }
}
