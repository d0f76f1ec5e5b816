/*
 * Navisworks item filter that accepts items directly under one target when they have geometry,
 * plus SmartPlant 3D entities anywhere.
 */
using Autodesk.Navisworks.Api;


namespace Elviren.Publisher.Navisworks.Extractors
{
    public class SmartPlantGeometryFilter : IModelItemFilter
    {
        private ModelItem targetItem;

        public SmartPlantGeometryFilter(ModelItem target)
        {
            targetItem = target;
        }

        public bool Accept(ModelItem modelItem)
        {
            // The entity test ignores case and position, so entities outside the target pass too.
            if(modelItem.Parent == targetItem && modelItem.HasGeometry)
            {
                return true;
            }
            else if (modelItem.ClassName.Equals("sp3d entity", System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }
    }
}
