using System;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;

namespace Assemble.Publisher.Navisworks.Extractors;

/// <summary>
/// Accepts only direct children of the target item.
/// </summary>
public class ChildOnlyFilter : IModelItemFilter
{
    private ModelItem targetItem; // The specific ModelItem you're looking for
    private bool isAutoCAD;

    public ChildOnlyFilter(ModelItem target, bool AutoCAD = false)
    {
        targetItem = target; // Set the target ModelItem
        isAutoCAD = AutoCAD;
    }

    public bool Accept(ModelItem modelItem)
    {
        // Check if the current modelItem is a direct child of the target ModelItem
        if (modelItem?.Parent == targetItem)
        {
            // Outside AutoCAD mode every direct child passes; in AutoCAD mode only children whose
            // lowercased class is in AutoCadSourceFile.GeometryItemsToSkip pass.
            if (!isAutoCAD)
                return true; // Include only direct children of the target ModelItem

            if (AutoCadSourceFile.GeometryItemsToSkip.Contains(modelItem.ClassDisplayName.ToLowerInvariant()))
            {
                return true;
            }
        }
        return false; // Exclude anything that isn't a direct child
    }
}
