/*
 * Extension methods over Navisworks ModelItem that classify nodes by their class display name,
 * read trimmed type and name strings, and look up property values by group and property. Every
 * typed value reader goes through GetPropertyValue, which tries internal names before display
 * names and returns null when the group or property is missing. Each reader therefore returns null
 * for absent data rather than throwing. GetDocumentFiles walks the tree lazily to collect file
 * nodes.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Autodesk.Navisworks.Api;

namespace Elviren.Publisher.Navisworks.Extractors
{
    public static class NavisworksExtensions
    {
        /// <summary>
        /// Only file nodes, their file children and files nested under a file's children are
        /// returned; branches below non-file children are not searched.
        /// </summary>
        public static IEnumerable<ModelItem> GetDocumentFiles(this ModelItem modelItem)
        {
            // Only direct children classed as "File" start a descent; non-file children at this
            // level are skipped entirely.
            foreach (var child in modelItem.Children)
            {
                if (child.ClassDisplayName == "File")
                {
                    yield return child;

                    foreach (var grandChild in child.Children)
                    {
                        if (grandChild.ClassDisplayName == "File")
                        {
                            yield return grandChild;
                        }

                        // Recursing into each grandchild, whether or not it is a file, yields the
                        // file children found directly beneath it and repeats the same pattern
                        // further down.
                        foreach (var file in GetDocumentFiles(grandChild))
                        {
                            yield return file;
                        }
                    }
                }
            }
        }

        public static bool IsLayer(this ModelItem modelItem)
        {
            // Both "Layer" and "Level" class names count as layers, and the comparison is exact
            // and case-sensitive.
            return modelItem.ClassDisplayName == "Layer" || modelItem.ClassDisplayName == "Level";
        }

        public static bool IsBlock(this ModelItem modelItem)
        {
            return modelItem.ClassDisplayName == "Block";
        }

        public static bool IsPolyFaceMesh(this ModelItem modelItem)
        {
            // Lower-casing makes this match case-insensitive, unlike the other class checks here.
            return modelItem.ClassDisplayName.ToLower() == "polyface mesh";
        }

        public static string GetItemType(this ModelItem modelItem)
        {
            // Prefers the internal LcOaNode class name and falls back to the Item group's Type;
            // the result is trimmed, and is null when neither exists.
            var type =  modelItem.GetPropertyValueString("LcOaNode", "LcOaSceneBaseClassUserName");
            if (type == null)
            {
                type = modelItem.GetPropertyValueString("Item", "Type");
            }

            return type?.Trim();
        }

        public static string GetItemName(this ModelItem modelItem)
        {
            // Uses the same fallback order as GetItemType, reading the user-name properties
            // instead.
            var name = modelItem.GetPropertyValueString("LcOaNode", "LcOaSceneBaseUserName");
            if (name == null)
            {
                name = modelItem.GetPropertyValueString("Item", "Name");
            }

            return name?.Trim();
        }

        public static bool HasSiblings(this ModelItem modelItem)
        {
            // The count includes the item itself, so more than one child under the parent means at
            // least one sibling; an item with no parent has none.
            return modelItem.Parent != null && modelItem.Parent.Children != null && modelItem.Parent.Children.Count() > 1;
        }

        public static string GetPropertyValueString(this ModelItem modelItem, string propertyGroup, string propertyName)
        {
            var vData = modelItem.GetPropertyValue(propertyGroup, propertyName);
            return vData?.ToDisplayString();
        }
        public static int? GetPropertyValueInt(this ModelItem modelItem, string propertyGroup, string propertyName)
        {
            var vData = modelItem.GetPropertyValue(propertyGroup, propertyName);
            return vData?.ToInt32();
        }

        public static double? GetPropertyValueDouble(this ModelItem modelItem, string propertyGroup, string propertyName)
        {
            var vData = modelItem.GetPropertyValue(propertyGroup, propertyName);
            return vData?.ToDouble();
        }

        public static double? GetPropertyValueDoubleLength(this ModelItem modelItem, string propertyGroup, string propertyName)
        {
            var vData = modelItem.GetPropertyValue(propertyGroup, propertyName);
            return vData?.ToDoubleLength();
        }

        public static NamedConstant GetPropertyValueNamedConstant(this ModelItem modelItem, string propertyGroup, string propertyName)
        {
            var vData = modelItem.GetPropertyValue(propertyGroup, propertyName);
            return vData?.ToNamedConstant();
        }

        public static VariantData GetPropertyValue(this ModelItem modelItem, string propertyGroup, string propertyName)
        {
            // The group is matched by internal name first, then by display name, so a caller may
            // pass either form.
            var propCat = modelItem.PropertyCategories.FindCategoryByName(propertyGroup) ??
                          modelItem.PropertyCategories.FindCategoryByDisplayName(propertyGroup);

            if (propCat == null)
                return null;

            // Properties use the same two-step lookup; a missing property yields null, which every
            // typed reader above passes through.
            var prop =  propCat.Properties.FindPropertyByName(propertyName) ??
                        propCat.Properties.FindPropertyByDisplayName(propertyName);

            return prop?.Value;
        }
    }
}
