/*
 * Accepts a model item only when its class display name matches, ignoring case, one of nine mesh,
 * surface, solid, face or circle kinds, or starts with "acpp". AutoCadCategory applies it to block
 * inserts whose own transform is identity.
 */
using Autodesk.Navisworks.Api;
using System;

namespace Assemble.Publisher.Navisworks.Extractors
{
    public class AutoCadGeometryFilter : IModelItemFilter
    {
        private ModelItem targetItem;

        public AutoCadGeometryFilter(ModelItem target)
        {
            targetItem = target;
        }

        /// <summary>
        /// The result depends only on the passed item's class name. For example, "3D Solid" passes
        /// and "Line" is rejected.
        /// </summary>
        public bool Accept(ModelItem modelItem)
        {
            if (modelItem.ClassDisplayName.Equals("mesh", StringComparison.OrdinalIgnoreCase)
                || modelItem.ClassDisplayName.Equals("region", StringComparison.OrdinalIgnoreCase)
                || modelItem.ClassDisplayName.Equals("surface", StringComparison.OrdinalIgnoreCase)
                || modelItem.ClassDisplayName.Equals("circle", StringComparison.OrdinalIgnoreCase)
                || modelItem.ClassDisplayName.Equals("polygon mesh", StringComparison.OrdinalIgnoreCase)
                || modelItem.ClassDisplayName.Equals("polyface mesh", StringComparison.OrdinalIgnoreCase)
                || modelItem.ClassDisplayName.Equals("subentity", StringComparison.OrdinalIgnoreCase)
                || modelItem.ClassDisplayName.Equals("3d solid", StringComparison.OrdinalIgnoreCase)
                || modelItem.ClassDisplayName.Equals("3d face", StringComparison.OrdinalIgnoreCase)
                || modelItem.ClassDisplayName.StartsWith("acpp", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }
    }
}
