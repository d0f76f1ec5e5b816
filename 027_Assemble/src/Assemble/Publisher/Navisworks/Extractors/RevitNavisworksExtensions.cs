/*
 * Reads Revit-specific facts from Navisworks model items: whether an item is a category, family,
 * type or instance, and its names and numeric ids. The data comes from the item's class names,
 * from its display name split on ':', and from named property categories read through helper
 * lookups. Each lookup tries a fixed chain of category/property pairs in turn and takes the first
 * hit. The chain checks the item before its parent, or the parent before the item, so the order
 * decides which value wins when several exist. Several methods also walk up through `Parent`.
 */
using System;
using System.Linq;
using Autodesk.Navisworks.Api;
using static Assemble.Publisher.Navisworks.Extractors.NavisworksExtensions;

namespace Assemble.Publisher.Navisworks.Extractors
{
    public static class RevitNavisworksExtensions
    {
        public static bool IsRevitCategory(this ModelItem modelItem)
        {
            // Matches on either the internal class name or the display class name. The
            // null-conditional makes a null item return false rather than throw.
            return modelItem?.ClassName == "LcRevitCategory" || modelItem?.ClassDisplayName == "Category";
        }

        public static string RevitCategoryName(this ModelItem modelItem)
        {
            // Gives null both for a null item and for an item that is not a category, so callers
            // cannot tell these two cases apart.
            return modelItem == null || !modelItem.IsRevitCategory() ? null : modelItem.DisplayName;
        }

        public static bool IsRevitFamily(this ModelItem modelItem)
        {
            return modelItem?.ClassName == "LcRevitFamily" || modelItem?.ClassDisplayName == "Family";
        }

        public static string RevitFamilyName(this ModelItem modelItem)
        {
            return modelItem == null || !modelItem.IsRevitFamily() ? null : modelItem.DisplayName;
        }

        public static bool IsRevitType(this ModelItem modelItem)
        {
            // Matches the display class name only. A null item returns false, and
            // `RevitTypeInstance` relies on that when it reaches the root.
            return modelItem?.ClassDisplayName == "Type";
        }

        public static PropertyCategory RevitInstanceTypeProperties(this ModelItem modelItem)
        {
            // Tries four places in a fixed order and stops at the first hit: the item's own type
            // category, then two categories on the parent, then the item's "Revit Type" category.
            // It returns null if none is found.
            PropertyCategory propertyCategory = modelItem.PropertyCategories.FindCategoryByName("LcRevitData_Type");
            if (propertyCategory == null)
            {
                propertyCategory = modelItem.Parent.PropertyCategories.FindCategoryByName("lcldrevit_tab_type");
                if (propertyCategory == null)
                {
                    propertyCategory = modelItem.Parent.PropertyCategories.FindCategoryByName("lcldrevit_parameter_IFC Type_tab");
                    if (propertyCategory == null)
                        propertyCategory = modelItem.PropertyCategories.FindCategoryByName("Revit Type");
                }
            }

            return propertyCategory;
        }

        public static string RevitInstanceTypeName(this ModelItem modelItem)
        {
            // Falls back in order: the native type element name, then the "Revit Type" name, then
            // the type segment parsed from the display names. The result is empty rather than null
            // when every source is empty.
            string name = modelItem.GetPropertyValueString("LcRevitData_Type", "LcRevitPropertyElementName");
            if (string.IsNullOrEmpty(name))
                name = modelItem.GetPropertyValueString("Revit Type", "Name");

            if(string.IsNullOrEmpty(name))
                name = modelItem.IfcTypeName();

            return name;
        }

        public static ModelItem RevitTypeInstance(this ModelItem modelItem, bool isIFC)
        {
            // In IFC mode the item is returned unchanged.
            ModelItem typeInstance = modelItem;
            if (!isIFC)
            {
                // Climbs until the current item's parent is a type. At the root, `Parent` is null
                // and `IsRevitType` returns false on null, so `typeInstance` becomes null and the
                // loop ends.
                while (typeInstance != null && !typeInstance.Parent.IsRevitType())
                    typeInstance = typeInstance.Parent;

                // No type ancestor was found, so this falls back to the starting item.
                if (typeInstance == null)
                    typeInstance = modelItem;
            }

            return typeInstance;
        }

        public static long? RevitInstanceTypeId(this ModelItem modelItem, bool isIFC)
        {
            // Tries the item's own type properties first, then a series of parent categories. This
            // order matters because the first value found wins.
            long? typeId = modelItem.GetPropertyValueInt("LcRevitData_Type", "LcRevitPropertyElementId");
            if (!typeId.HasValue)
            {
                typeId = modelItem.GetPropertyValueInt("Revit Type", "Id");
                if (!typeId.HasValue)
                {
                    ModelItem parent = modelItem.Parent;
                    typeId = parent.GetPropertyValueInt("lcldrevit_tab_type", "LcRevitPropertyElementId");
                    if (!typeId.HasValue)
                    {
                        string typeIdStr = parent.GetPropertyValueString("lcldrevit_parameter_IFC Type_tab", "lcldrevit_parameter_-1019001");
                        if (!string.IsNullOrEmpty(typeIdStr))
                            typeId = Math.Abs(typeIdStr.GetHashCode());

                        if (!typeId.HasValue)
                        {
                            typeId = parent.GetPropertyValueInt("LcRevitData_Type", "LcRevitPropertyElementId");
                            if (!typeId.HasValue)
                            {
                                typeId = parent.GetPropertyValueInt("Type", "Id");
                                if (!typeId.HasValue)
                                    typeId = parent.GetPropertyValueInt("Revit Type", "LcRevitPropertyElementId");
                            }
                        }
                    }
                }
            }

            // In IFC mode, an item whose names parse as IFC-from-Revit overwrites any id found
            // above. The new id is the absolute hash of its parsed type name, so items with equal
            // type names share an id.
            if (isIFC && modelItem.IsIfcRevitItem())
            {
                string typeIdStr = IfcTypeName(modelItem);
                if (!string.IsNullOrEmpty(typeIdStr))
                    typeId = Math.Abs(typeIdStr.GetHashCode());
            }

            return typeId;
        }

        public static bool IsIfcRevitItem(this ModelItem modelItem)
        {
            // A display name with exactly three ':'-separated parts, such as "Wall:Basic:123",
            // counts at once.
            if (modelItem.DisplayName.Split(':').Length == 3)
                return true;

            // Otherwise the display class name needs two or more parts, such as "A:B", and the
            // item must not be of the "LcRevitLayer" class.
            return !modelItem.ClassName.Equals("LcRevitLayer") && modelItem.ClassDisplayName.Split(':').Length >= 2;
        }

        public static string IfcFamilyName(this ModelItem modelItem)
        {
            // For the display name "Wall:Basic:123" this gives "Wall". For a class display name
            // "X:Y:Z" it gives "Y", and for "X:Y" it gives "X". Any other shape gives an empty
            // string.
            string[] split = modelItem.DisplayName.Split(':');
            if (split.Length == 3)
                return split[0];

            split = modelItem.ClassDisplayName.Split(':');
            if (split.Length == 3)
                return split[1];
            if (split.Length == 2)
                return split[0];

            return string.Empty;
        }

        public static string IfcTypeName(this ModelItem modelItem)
        {
            // Mirrors `IfcFamilyName` one segment to the right. "Wall:Basic:123" gives "Basic",
            // "X:Y:Z" gives "Z" and "X:Y" gives "Y".
            string[] split = modelItem.DisplayName.Split(':');
            if (split.Length == 3)
                return split[1];

            split = modelItem.ClassDisplayName.Split(':');
            if (split.Length == 3)
                return split[2];
            if (split.Length == 2)
                return split[1];

            return string.Empty;
        }

        public static bool IsRevitInstance(this ModelItem modelItem)
        {
            // A root item is never treated as an instance, and this check keeps the `Parent` calls
            // below from running on null.
            if (modelItem.Parent == null)
                return false;

            // `&&` binds tighter than `||`, so three cases qualify. The first is a parent that is
            // a type while the first child is not a type. The second is any of the listed class
            // names, compared case-insensitively. The third is a non-family item whose parent is a
            // category.
            return modelItem.Parent.IsRevitType() && !(modelItem.Children.FirstOrDefault() != null && modelItem.Children.FirstOrDefault().IsRevitType()) 
                || modelItem.ClassName.Equals("lcrevitinstance", StringComparison.InvariantCultureIgnoreCase) 
                        || modelItem.ClassName.Equals("lcrevitgroup", StringComparison.InvariantCultureIgnoreCase)
                        || modelItem.ClassName.Equals("lcrevitgeometrygroup", StringComparison.InvariantCultureIgnoreCase)
                        || modelItem.ClassName.Equals("lcrevitcomposite", StringComparison.InvariantCultureIgnoreCase)
                        || modelItem.ClassName.Equals("lcoaexcomposite", StringComparison.InvariantCultureIgnoreCase) 
                        || modelItem.ClassName.Equals("lcoaexinsert", StringComparison.OrdinalIgnoreCase) 
                || !modelItem.IsRevitFamily() && modelItem.Parent.IsRevitCategory();
        }

        public static string RevitInstanceId(this ModelItem modelItem)
        {
            // Gives ids only to items that `IsRevitInstance` accepts, and returns null for
            // everything else, including a null item. The lookup chain below is the same as in
            // `RevitElementId`.
            if(modelItem != null && modelItem.IsRevitInstance())
            {
                // Checks the native 64-bit id first, then the element id as an integer, then an
                // "Element ID" text value. After that it tries an integer "Element" id and finally
                // the IFC step id, first on the item and then on its parent.
                string instanceId = modelItem.GetPropertyValueString("LcRevitId", "LcOaNat64AttributeValue");
                if(instanceId == null)
                {
                    long? id = modelItem.GetPropertyValueInt("LcRevitData_Element", "LcRevitPropertyElementId");
                    instanceId = id?.ToString();
                    if (instanceId == null)
                    {
                        instanceId = modelItem.GetPropertyValueString("Element ID", "Value");
                        if (instanceId == null)
                        {
                            id = modelItem.GetPropertyValueInt("Element", "Id");
                            instanceId = id?.ToString();
                            if (instanceId == null)
                            {
                                id = modelItem.GetPropertyValueInt("LcRevitElementInternal", "LcIFCStepId");
                                instanceId = id?.ToString();
                                if(instanceId == null && modelItem.Parent != null)
                                {
                                    id = modelItem.Parent.GetPropertyValueInt("LcRevitElementInternal", "LcIFCStepId");
                                    instanceId = id?.ToString();
                                }
                            }
                        }
                        else if(modelItem.ClassName.Equals("lcoaexcomposite", StringComparison.InvariantCultureIgnoreCase))
                        {
                            id = modelItem.GetPropertyValueInt("Element", "LcRevitPropertyElementId");
                            instanceId = id?.ToString() ?? instanceId;
                            if (id == null)
                            {
                                id = modelItem.Parent.GetPropertyValueInt("Element", "LcRevitPropertyElementId");
                                instanceId = id?.ToString() ?? instanceId;
                            }
                        }
                    }
                }

                return instanceId;
            }

            return null;
        }

        public static string RevitElementId(this ModelItem modelItem)
        {
            // Runs the same lookup chain as `RevitInstanceId` but with no instance check. It
            // returns null when no source gives a value.
            string instanceId = modelItem.GetPropertyValueString("LcRevitId", "LcOaNat64AttributeValue");
            if (instanceId == null)
            {
                long? id = modelItem.GetPropertyValueInt("LcRevitData_Element", "LcRevitPropertyElementId");
                instanceId = id?.ToString();
                if (instanceId == null)
                {
                    instanceId = modelItem.GetPropertyValueString("Element ID", "Value");
                    if (instanceId == null)
                    {
                        id = modelItem.GetPropertyValueInt("Element", "Id");
                        instanceId = id?.ToString();
                        if (instanceId == null)
                        {
                            id = modelItem.GetPropertyValueInt("LcRevitElementInternal", "LcIFCStepId");
                            instanceId = id?.ToString();
                            if (instanceId == null && modelItem.Parent != null)
                            {
                                id = modelItem.Parent.GetPropertyValueInt("LcRevitElementInternal", "LcIFCStepId");
                                instanceId = id?.ToString();
                            }
                        }
                    }
                    else if (modelItem.ClassName.Equals("lcoaexcomposite", StringComparison.InvariantCultureIgnoreCase))
                    {
                        id = modelItem.GetPropertyValueInt("Element", "LcRevitPropertyElementId");
                        instanceId = id?.ToString() ?? instanceId;
                        if (id == null)
                        {
                            id = modelItem.Parent.GetPropertyValueInt("Element", "LcRevitPropertyElementId");
                            instanceId = id?.ToString() ?? instanceId;
                        }
                    }
                }
            }

            return instanceId;
        }
    }
}
