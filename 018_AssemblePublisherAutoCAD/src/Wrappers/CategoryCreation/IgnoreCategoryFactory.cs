/*
 * Ignore filter that matches an object's short runtime class name exactly against IgnoredTypes. On
 * a match, Create and GetCategoryName return null instead of a category.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using System.Linq;

namespace Assemble.Publisher.AutoCAD.Wrappers.CategoryCreation
{
    public class IgnoreCategoryFactory : ICategoryCreator
    {
        public ICollection<string> IgnoredTypes { get; set; } = new List<string>();

        /// <summary>
        /// Get-only with no initializer, so it is always false and CategoryBuilder never caches
        /// this filter.
        /// </summary>
        public bool IsTypeSpecific { get; }

        public bool CanCreate(DBObject dbObject)
        {
            return IgnoredTypes.Contains(dbObject.GetType().Name);
        }

        public AcadCategory Create(DBObject dbObject, BuildingWorks buildingWorks)
        {
            return null;
        }

        public string GetCategoryName(DBObject dbObject)
        {
            return null;
        }
    }
}
