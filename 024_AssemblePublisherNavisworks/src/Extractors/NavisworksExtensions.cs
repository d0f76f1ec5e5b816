using Autodesk.Navisworks.Api;

namespace Assemble.Publisher.Navisworks.Extractors;

using Autodesk.Navisworks.Api;

/// <summary>
/// Contains Navisworks extensions.
/// </summary>
public static class NavisworksExtensions
{
    /// <summary>
    /// Returns a collection of all descendants that have a class display name of "File".
    /// </summary>
    /// <param name="modelItem">The <see cref="ModelItem"/></param>
    /// <returns>The collection.</returns>
    public static IEnumerable<ModelItem> GetDocumentFiles(this ModelItem modelItem)
    {
        foreach (ModelItem child in modelItem.Children)
        {
            if (child.ClassDisplayName == "File")
            {
                yield return child;
                foreach (var childChild in child.Children)
                {
                    if (childChild.ClassDisplayName == "File")
                    {
                        yield return childChild;
                    }

                    foreach (var found in GetDocumentFiles(childChild))
                    {
                        yield return found;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Determines if a model item is a layer or a level.
    /// </summary>
    /// <param name="modelItem">the model item.</param>
    /// <returns><c>true</c> if is layer or level.</returns>
    public static bool IsLayer(this ModelItem modelItem)
    {
        return modelItem.ClassDisplayName == "Layer" || modelItem.ClassDisplayName == "Level";
    }

    /// <summary>
    /// Determines if a model item is a block.
    /// </summary>
    /// <param name="modelItem">the model item.</param>
    /// <returns><c>true</c> if is block.</returns>
    public static bool IsBlock(this ModelItem modelItem)
    {
        return modelItem.ClassDisplayName == "Block";
    }

    /// <summary>
    /// Determines if a model item is a polyface mesh.
    /// </summary>
    /// <param name="modelItem">the model item.</param>
    /// <returns><c>true</c> if is polyface mesh.</returns>
    public static bool IsPolyFaceMesh(this ModelItem modelItem)
    {
        // Lower-case comparison makes this match regardless of case, unlike the other class-name
        // checks.
        return modelItem.ClassDisplayName.ToLower() == "polyface mesh";
    }

    /// <summary>
    /// Gets the non-categorized item type.
    /// </summary>
    /// <param name="modelItem">The model item.</param>
    /// <returns>The type name or null.</returns>
    public static string? GetItemType(this ModelItem modelItem)
    {
        string? typeName = modelItem.GetPropertyValueString("LcOaNode", "LcOaSceneBaseClassUserName");
        if (typeName == null)
        {
            typeName = modelItem.GetPropertyValueString("Item", "Type");
        }

        // Falls back from the node class user name to the Item Type property; the result is
        // trimmed, and null stays null.
        return typeName?.Trim();
    }

    /// <summary>
    /// Gets the non-categorized item name.
    /// </summary>
    /// <param name="modelItem">The model item.</param>
    /// <returns>The name or null.</returns>
    public static string? GetItemName(this ModelItem modelItem)
    {
        string? name = modelItem.GetPropertyValueString("LcOaNode", "LcOaSceneBaseUserName");
        if (name == null)
        {
            name = modelItem.GetPropertyValueString("Item", "Name");
        }

        // Falls back from the node user name to the Item Name property; the result is trimmed, and
        // null stays null.
        return name?.Trim();
    }

    /// <summary>
    /// Determines if a model item has siblings.
    /// </summary>
    /// <param name="modelItem">The Navisworks model item.</param>
    /// <returns><c>true</c> if there are siblings.</returns>
    public static bool HasSiblings(this ModelItem modelItem)
    {
        return modelItem.Parent != null
            && modelItem.Parent.Children != null
            && modelItem.Parent.Children.Count() > 1;
    }

    /// <summary>
    /// Gets the value of a <see cref="DataProperty"/> as a <c>string</c>.
    /// </summary>
    /// <param name="modelItem">The <see cref="ModelItem"/> to use.</param>
    /// <param name="propertyGroup">The property group name to search.</param>
    /// <param name="propertyName">The item name to find.</param>
    /// <returns>The value as a <c>string</c> if found; otherwise <c>null</c>.</returns>
    public static string? GetPropertyValueString(this ModelItem modelItem, string propertyGroup, string propertyName)
    {
        VariantData? variant = modelItem.GetPropertyValue(propertyGroup, propertyName);
        return variant?.ToDisplayString();
    }

    /// <summary>
    /// Gets the value of a <see cref="DataProperty"/> as an <c>int</c>.
    /// </summary>
    /// <param name="modelItem">The <see cref="ModelItem"/> to use.</param>
    /// <param name="propertyGroup">The property group name to search.</param>
    /// <param name="propertyName">The item name to find.</param>
    /// <returns>The value as an <c>int</c> if found; otherwise <c>null</c>.</returns>
    public static int? GetPropertyValueInt(this ModelItem modelItem, string propertyGroup, string propertyName)
    {
        VariantData? variant = modelItem.GetPropertyValue(propertyGroup, propertyName);
        return variant?.ToInt32();
    }

    /// <summary>
    /// Gets the value of a <see cref="DataProperty"/> as a <c>double</c>.
    /// </summary>
    /// <param name="modelItem">The <see cref="ModelItem"/> to use.</param>
    /// <param name="propertyGroup">The property group name to search.</param>
    /// <param name="propertyName">The item name to find.</param>
    /// <returns>The value as a <c>double</c> if found; otherwise <c>null</c>.</returns>
    public static double? GetPropertyValueDouble(this ModelItem modelItem, string propertyGroup, string propertyName)
    {
        VariantData? variant = modelItem.GetPropertyValue(propertyGroup, propertyName);
        return variant?.ToDouble();
    }

    /// <summary>
    /// Gets the value of a <see cref="DataProperty"/> as a <c>double</c>, representing a length.
    /// </summary>
    /// <param name="modelItem">The <see cref="ModelItem"/> to use.</param>
    /// <param name="propertyGroup">The property group name to search.</param>
    /// <param name="propertyName">The item name to find.</param>
    /// <returns>The value as a <c>double</c> if found; otherwise <c>null</c>.</returns>
    public static double? GetPropertyValueDoubleLength(this ModelItem modelItem, string propertyGroup, string propertyName)
    {
        VariantData? variant = modelItem.GetPropertyValue(propertyGroup, propertyName);
        return variant?.ToDoubleLength();
    }

    /// <summary>
    /// Gets the value of a <see cref="DataProperty"/> as a <see cref="NamedConstant"/>.
    /// </summary>
    /// <param name="modelItem">The <see cref="ModelItem"/> to use.</param>
    /// <param name="propertyGroup">The property group name to search.</param>
    /// <param name="propertyName">The item name to find.</param>
    /// <returns>The value as a <see cref="NamedConstant"/> if found; otherwise <c>null</c>.</returns>
    public static NamedConstant? GetPropertyValueNamedConstant(this ModelItem modelItem, string propertyGroup, string propertyName)
    {
        VariantData? variant = modelItem.GetPropertyValue(propertyGroup, propertyName);
        return variant?.ToNamedConstant();
    }

    /// <summary>
    /// Gets the <see cref="VariantData"/> value of a <see cref="DataProperty"/>.
    /// </summary>
    /// <param name="modelItem">The <see cref="ModelItem"/> to use.</param>
    /// <param name="propertyGroup">The property group name to search.</param>
    /// <param name="propertyName">The item name to find.</param>
    /// <returns>The value if found; otherwise <c>null</c>.</returns>
    public static VariantData? GetPropertyValue(this ModelItem modelItem, string propertyGroup, string propertyName)
    {
        var category = modelItem.PropertyCategories.FindCategoryByName(propertyGroup);
        if (category == null)
        {
            category = modelItem.PropertyCategories.FindCategoryByDisplayName(propertyGroup);
            if (category == null)
            {
                return null;
            }
        }

        DataProperty? property = category.Properties.FindPropertyByName(propertyName);

        if (property == null)
        {
            // Try by display name.
            property = category.Properties.FindPropertyByDisplayName(propertyName);

            if (property == null)
            {
                return null;
            }
        }

        return property.Value;
    }
}
