/*
 * Accepts objects exposing a StyleId member whose value is an ObjectId that
 * WrapperUtilities.IsReadable accepts. The category is named after the object's short runtime
 * class name.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.AutoCAD.Wrappers.CategoryCreation
{
    public class StyledTypeCategoryFactory : ICategoryCreator
    {
        public bool IsTypeSpecific
        {
            get { return false; }
        }

        public bool CanCreate(DBObject dbObject)
        {
            try
            {
                // Late-bound access: a missing StyleId throws and falls into the empty catch,
                // giving false.
                dynamic acadObject = dbObject;
                var styleId = acadObject.StyleId;
                // A StyleId of any other type also falls through to false.
                if (styleId is ObjectId)
                {
                    return WrapperUtilities.IsReadable((ObjectId) styleId);
                }
            }
            catch
            {
            }
            return false;
        }

        public AcadCategory Create(DBObject dbObject, BuildingWorks buildingWorks)
        {
            return new AcadCategory(GetCategoryName(dbObject));
        }

        public string GetCategoryName(DBObject dbObject)
        {
            return dbObject.GetType().Name;
        }
    }
}
