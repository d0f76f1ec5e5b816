/*
 * Extension methods on Navisworks ModelItem that classify tree nodes as Revit categories,
 * families, types or instances and read Revit names and ids from their property categories. Most
 * lookups try a fixed sequence of category/property name pairs on the item, and often on its
 * parent, and keep the first non-null or non-blank result. IFC-derived items are recognised by
 * colon-separated strings in names or IFC properties, which IfcFamilyName and IfcTypeName split
 * into parts. When no numeric type id is stored, an IFC type string is turned into an id through
 * its hash code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Assemble.Common.Core;

namespace Assemble.Publisher.Navisworks.Extractors
{
    public static class RevitNavisworksExtensions

    {
        /// <summary>
        /// A match on either the class name or the class display name is enough; a null item yields
        /// false because both null-conditional comparisons compare null with a string.
        /// </summary>
        public static bool IsRevitCategory(this ModelItem modelItem)
        {
            return modelItem?.ClassName == "LcRevitCategory" || modelItem?.ClassDisplayName == "Category";
        }
        /// <summary>
        /// Returns the display name only for items that pass IsRevitCategory, and null otherwise,
        /// including for a null item.
        /// </summary>
        public static string? RevitCategoryName(this ModelItem modelItem)
        {
            if (modelItem == null || !modelItem.IsRevitCategory())
                return null;
            return modelItem.DisplayName;
        }



        public static bool IsRevitFamily(this ModelItem modelItem)
        {
            return modelItem?.ClassName == "LcRevitFamily" || modelItem?.ClassDisplayName == "Family";
        }
        /// <summary>
        /// Same pattern as RevitCategoryName, gated on IsRevitFamily.
        /// </summary>
        public static string? RevitFamilyName(this ModelItem modelItem)
        {
            if (modelItem == null || !modelItem.IsRevitFamily())
                return null;
            return modelItem.DisplayName;
        }



        /// <summary>
        /// Only the class display name is checked; a null item returns false, which lets callers
        /// pass a root item's null Parent safely.
        /// </summary>
        public static bool IsRevitType(this ModelItem modelItem)
        {
            return modelItem?.ClassDisplayName == "Type";
        }
        /// <summary>
        /// Tries the item's own LcRevitData_Type category, then two tabs on the parent, then the
        /// item's own "Revit Type" category; each ??= runs only while the previous lookups found
        /// nothing.
        /// </summary>
        public static PropertyCategory RevitInstanceTypeProperties(this ModelItem modelItem)
        {
            var common = modelItem.PropertyCategories.FindCategoryByName("LcRevitData_Type");
            common ??= modelItem.Parent.PropertyCategories.FindCategoryByName("lcldrevit_tab_type");
            common ??= modelItem.Parent.PropertyCategories.FindCategoryByName("lcldrevit_parameter_IFC Type_tab");
            common ??= modelItem.PropertyCategories.FindCategoryByName("Revit Type");
            return common;
        }
        /// <summary>
        /// Each later source is consulted only when the earlier result is null, empty or
        /// whitespace. The final IfcTypeName step returns string.Empty rather than null when
        /// nothing matches, so a blank result means no source had a name.
        /// </summary>
        public static string? RevitInstanceTypeName(this ModelItem modelItem)
        {

            string? value = modelItem.GetPropertyValueString("LcRevitData_Type", "LcRevitPropertyElementName");
            if (string.IsNullOrWhiteSpace(value))
                value = modelItem.GetPropertyValueString("Revit Type", "Name");
            if (string.IsNullOrWhiteSpace(value))
                value = modelItem.IfcTypeName();
            return value;
        }
        /// <summary>
        /// For non-IFC items, walks up the tree until it reaches the node whose parent is a Revit
        /// type. If the walk runs off the root, typeInstance becomes null and the original item is
        /// returned instead. IFC items are returned unchanged.
        /// </summary>
        public static ModelItem RevitTypeInstance(this ModelItem modelItem, bool isIFC)
        {
            ModelItem typeInstance = modelItem;
            if (!isIFC)
            {
                // At the root, Parent is null and IsRevitType returns false, so the loop steps to
                // null and ends.
                while (typeInstance != null && !typeInstance.Parent.IsRevitType())
                {
                    typeInstance = typeInstance.Parent;
                }
                if (typeInstance == null)
                {
                    typeInstance = modelItem;
                }
            }
            return typeInstance;
        }



        /// <summary>
        /// The id comes from the item's own type properties first, then from a chain of parent
        /// lookups. When isIFC is set and the item is recognised as IFC-derived, a non-blank
        /// IfcTypeName overrides whatever was found.
        /// </summary>
        public static long? RevitInstanceTypeId(this ModelItem modelItem, bool isIFC)
        {
            long? loc = modelItem.GetPropertyValueInt("LcRevitData_Type", "LcRevitPropertyElementId");
            loc ??= modelItem.GetPropertyValueInt("Revit Type", "Id");

            if (loc == null)
            {
                var parent = modelItem.Parent;
                loc = parent.GetPropertyValueInt("lcldrevit_tab_type", "LcRevitPropertyElementId");
                if (loc == null)
                {
                    // The IFC Type tab holds a text value rather than a number, so a non-blank
                    // value becomes an id through the absolute value of its hash code.
                    var ifcTypeValue = parent.GetPropertyValueString("lcldrevit_parameter_IFC Type_tab", "lcldrevit_parameter_-1019001");
                    if (!string.IsNullOrWhiteSpace(ifcTypeValue))
                        loc = Math.Abs(ifcTypeValue.GetHashCode());
                    if (loc == null)
                    {
                        loc = parent.GetPropertyValueInt("LcRevitData_Type", "LcRevitPropertyElementId");
                        if (loc == null)
                        {
                            loc = parent.GetPropertyValueInt("Type", "Id");
                            if (loc == null)
                            {
                                loc = parent.GetPropertyValueInt("Revit Type", "LcRevitPropertyElementId");
                            }
                        }
                    }
                }
            }


            // This override runs even when an id was already found above. For example, with type
            // name "D1" the result is Math.Abs("D1".GetHashCode()).
            if (isIFC && modelItem.IsIfcRevitItem())
            {
                string? ifcTypeName = modelItem.IfcTypeName();
                if (!string.IsNullOrWhiteSpace(ifcTypeName))
                    loc = Math.Abs(ifcTypeName.GetHashCode());
            }
            return loc;
        }
        /// <summary>
        /// Recursive check that climbs through parents until one matches or Parent becomes null.
        /// The null check at the top ends the recursion at the root.
        /// </summary>
        public static bool IsIfcRevitItem(this ModelItem modelItem)
        {
            if (modelItem == null)
                return false;
            // A display name with three colon-separated parts, such as "A:B:C", counts as
            // IFC-derived.
            if (modelItem.DisplayName?.Split(':')?.Length == 3) return true;
            // Layer, group and collection nodes are excluded from the class display name test, so
            // their two-part class names do not mark them.
            if (!(new HashSet<string>() { "LcRevitLayer", "LcRevitGroup", "LcRevitCollection" }).Contains(modelItem.ClassName))
            {
                if (modelItem.ClassDisplayName?.Split(':')?.Length >= 2) return true;
            }

            string? nm = modelItem.GetPropertyValueString("lcldrevit_parameter_Other (IFC Type)_tab", "lcldrevit_parameter_Family and Type(Other Type)_PG_IFC");
            nm ??= modelItem.GetPropertyValueString("lcldrevit_parameter_Contained In - Other_tab", "lcldrevit_parameter_Family and Type(Other)_PG_IFC");
            // The "Other Type" property is preferred over the "Contained In" one, and any value
            // with at least one colon qualifies.
            if (nm?.Split(':')?.Length >= 2) return true;
            return modelItem.Parent.IsIfcRevitItem();
        }

        /// <summary>
        /// Picks the family part from the first colon-separated source of a recognised shape. For
        /// example, "Door : D1" in the IFC property gives "Door"; failing that, a class display
        /// name "X:Door:D1" gives its middle part "Door". Returns string.Empty when no source fits.
        /// </summary>
        public static string IfcFamilyName(this ModelItem modelItem)
        {
            string? value = modelItem.GetPropertyValueString("lcldrevit_parameter_Other (IFC Type)_tab", "lcldrevit_parameter_Family and Type(Other Type)_PG_IFC");
            value ??= modelItem.GetPropertyValueString("lcldrevit_parameter_Contained In - Other_tab", "lcldrevit_parameter_Family and Type(Other)_PG_IFC");
            string[] sp = value?.Split(':') ?? Array.Empty<string>();
            if (sp.Length == 2)
                return sp[0].Trim();
            sp = modelItem.DisplayName?.Split(':') ?? Array.Empty<string>();
            if (sp.Length == 3)
                return sp[0];
            // Split may yield null here when ClassDisplayName is null, so the following checks use
            // sp?.Length.
            sp = modelItem.ClassDisplayName?.Split(':')!;
            if (sp?.Length == 3)
                return sp[1];
            if (sp?.Length == 2)
                return sp[0];
            // The parent's class display name is the last resort and is read with the same index
            // rules.
            sp = modelItem.Parent.ClassDisplayName?.Split(':')!;
            if (sp?.Length == 3)
                return sp[1];
            if (sp?.Length == 2)
                return sp[0];
            return string.Empty;
        }
        /// <summary>
        /// Mirrors IfcFamilyName with every index shifted by one, so it returns the part after the
        /// family. For example, "Door : D1" gives "D1" and "X:Door:D1" gives "D1". Only the value
        /// taken from the IFC property is trimmed.
        /// </summary>
        public static string IfcTypeName(this ModelItem modelItem)
        {
            string? value = modelItem.GetPropertyValueString("lcldrevit_parameter_Other (IFC Type)_tab", "lcldrevit_parameter_Family and Type(Other Type)_PG_IFC");
            value ??= modelItem.GetPropertyValueString("lcldrevit_parameter_Contained In - Other_tab", "lcldrevit_parameter_Family and Type(Other)_PG_IFC");
            string[] sp = value?.Split(':') ?? Array.Empty<string>();
            if (sp.Length == 2)
                return sp[1].Trim();
            sp = modelItem.DisplayName?.Split(':') ?? Array.Empty<string>();
            if (sp.Length == 3)
                return sp[1];
            sp = modelItem.ClassDisplayName?.Split(':')!;
            if (sp?.Length == 3)
                return sp[2];
            if (sp?.Length == 2)
                return sp[1];
            sp = modelItem.Parent.ClassDisplayName?.Split(':')!;
            if (sp?.Length == 3)
                return sp[2];
            if (sp?.Length == 2)
                return sp[1];
            return string.Empty;
        }



        /// <summary>
        /// Rules are tried in order. First, an item whose parent is a Revit type and whose first
        /// child is not a type counts as an instance. Next come several class names compared
        /// case-insensitively, and last, any non-family directly under a category. Items without a
        /// parent are never instances.
        /// </summary>
        public static bool IsRevitInstance(this ModelItem modelItem)
        {
            if (modelItem.Parent == null)
                return false;
            bool isparentType = modelItem.Parent.IsRevitType();
            bool isType = false;
            // FirstOrDefault is called again below instead of being stored; only the first child
            // is inspected.
            if (modelItem.Children.FirstOrDefault() != null)
                isType = modelItem.Children.FirstOrDefault()!.IsRevitType();
            if (isparentType && !isType)
                return true;
            if (modelItem.ClassName.Equals("lcrevitinstance", StringComparison.InvariantCultureIgnoreCase)
                || modelItem.ClassName.Equals("lcrevitgroup", StringComparison.InvariantCultureIgnoreCase)
                || modelItem.ClassName.Equals("lcrevitgeometrygroup", StringComparison.InvariantCultureIgnoreCase)
                || modelItem.ClassName.Equals("lcrevitcomposite", StringComparison.InvariantCultureIgnoreCase)
                || modelItem.ClassName.Equals("lcoaexcomposite", StringComparison.InvariantCultureIgnoreCase)
                || modelItem.ClassName.Equals("lcoaexinsert", StringComparison.OrdinalIgnoreCase)
                )
                return true;
            if (!modelItem.IsRevitFamily() && modelItem.Parent.IsRevitCategory())
                return true;
            return false;
        }
        /// <summary>
        /// Returns null unless the item passes IsRevitInstance; otherwise it uses the same id
        /// lookup chain as RevitElementId.
        /// </summary>
        public static string? RevitInstanceId(this ModelItem modelItem)
        {
            if (modelItem is null || !modelItem.IsRevitInstance())
                return null;
            // Sources are tried in order: the native LcRevitId attribute, the LcRevitData_Element
            // id, the "Element ID" text value, Element/Id, and then the IFC step id on the item
            // and on its parent.
            string? val = modelItem.GetPropertyValueString("LcRevitId", "LcOaNat64AttributeValue");
            if (val == null)
            {
                int? loc = modelItem.GetPropertyValueInt("LcRevitData_Element", "LcRevitPropertyElementId");
                val = loc?.ToString();
                if (val == null)
                {
                    val = modelItem.GetPropertyValueString("Element ID", "Value");
                    if (val == null)
                    {
                        loc = modelItem.GetPropertyValueInt("Element", "Id");
                        val = loc?.ToString();
                        if (val == null)
                        {
                            loc = modelItem.GetPropertyValueInt("LcRevitElementInternal", "LcIFCStepId");
                            val = loc?.ToString();
                            if (val == null && modelItem.Parent != null)
                            {
                                loc = modelItem.Parent.GetPropertyValueInt("LcRevitElementInternal", "LcIFCStepId");
                                val = loc?.ToString();
                            }
                        }
                    }
                    else
                    {
                        // When the "Element ID" text was found on a composite item, a numeric
                        // Element id from the item or its parent replaces it. The text value stays
                        // when neither is present.
                        if (modelItem.ClassName.Equals("lcoaexcomposite", StringComparison.InvariantCultureIgnoreCase))
                        {
                            loc = modelItem.GetPropertyValueInt("Element", "LcRevitPropertyElementId");
                            val = loc?.ToString() ?? val;
                            if (loc == null)
                            {
                                loc = modelItem.Parent.GetPropertyValueInt("Element", "LcRevitPropertyElementId");
                                val = loc?.ToString() ?? val;
                            }
                        }
                    }
                }
            }
            return val;
        }

        /// <summary>
        /// Does the same lookup as RevitInstanceId but skips the instance check and the null check,
        /// so any item can be queried.
        /// </summary>
        public static string? RevitElementId(this ModelItem modelItem)
        {

            string? val = modelItem.GetPropertyValueString("LcRevitId", "LcOaNat64AttributeValue");
            if (val == null)
            {
                int? loc = modelItem.GetPropertyValueInt("LcRevitData_Element", "LcRevitPropertyElementId");
                val = loc?.ToString();
                if (val == null)
                {
                    val = modelItem.GetPropertyValueString("Element ID", "Value");
                    if (val == null)
                    {
                        loc = modelItem.GetPropertyValueInt("Element", "Id");
                        val = loc?.ToString();
                        if (val == null)
                        {
                            loc = modelItem.GetPropertyValueInt("LcRevitElementInternal", "LcIFCStepId");
                            val = loc?.ToString();
                            if (val == null && modelItem.Parent != null)
                            {
                                loc = modelItem.Parent.GetPropertyValueInt("LcRevitElementInternal", "LcIFCStepId");
                                val = loc?.ToString();
                            }
                        }
                    }
                    else
                    {
                        // This is the same composite override as in RevitInstanceId: a numeric
                        // Element id on the item, then on its parent, replaces the "Element ID"
                        // text.
                        if (modelItem.ClassName.Equals("lcoaexcomposite", StringComparison.InvariantCultureIgnoreCase))
                        {
                            loc = modelItem.GetPropertyValueInt("Element", "LcRevitPropertyElementId");
                            val = loc?.ToString() ?? val;
                            if (loc == null)
                            {
                                loc = modelItem.Parent.GetPropertyValueInt("Element", "LcRevitPropertyElementId");
                                val = loc?.ToString() ?? val;
                            }
                        }
                    }
                }
            }
            return val;
        }
    }
}
