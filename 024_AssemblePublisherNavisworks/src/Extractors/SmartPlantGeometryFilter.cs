using Autodesk.Navisworks.Api;

namespace Assemble.Publisher.Navisworks.Extractors
{
    public class SmartPlantGeometryFilter : IModelItemFilter
    {
        private ModelItem targetItem;

        public SmartPlantGeometryFilter(ModelItem target)
        {
            targetItem = target;
        }
        
        /// <summary>
        /// Accepts direct geometric children of the target, and any "sp3d entity" regardless of
        /// parent or geometry.
        /// </summary>
        public bool Accept(ModelItem modelItem)
        {
            // We only accept items with a parent that are the specified target
            // and only if they have geometry
            if ((modelItem.Parent == targetItem)
                && modelItem.HasGeometry)
            {
                return true;
            }

            // Some Smartplant Line Strings are Entities without geometry
            if (modelItem.ClassName.Equals("sp3d entity", System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            
            return false;
        }
    }
}
