/*
 * Ignore filter that matches the short runtime class name against any of IgnoredTypesPatterns.
 * IsMatch finds a match anywhere in the name unless a pattern is anchored. Matched objects get
 * null from Create and GetCategoryName. An empty pattern list matches nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.AutoCAD.Wrappers.CategoryCreation
{
    public class RegexIgnoreTypeCategoryFactory : ICategoryCreator
    {
        public ICollection<Regex> IgnoredTypesPatterns { get; set; } = new List<Regex>();

        public bool IsTypeSpecific { get; }

        public bool CanCreate(DBObject dbObject)
        {
            return IgnoredTypesPatterns.Any(pattern => pattern.IsMatch(dbObject.GetType().Name));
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
