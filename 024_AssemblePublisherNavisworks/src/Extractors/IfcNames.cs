/*
 * Maps Navisworks model items to the category, family, type and instance names used at publishing.
 * Each name starts from the item's ClassDisplayName, read through RawCategoryName.
 * GetIfcProductItem first climbs to the enclosing lcifcproduct item, so callers name the product
 * rather than a geometry node beneath it. GetCategoryName returns null for drawing and annotation
 * classes, which IfcSourceFile treats as a signal to skip the item. The is12D flag passed in by
 * that caller switches family and type to IFC attribute values.
 */
using Autodesk.Navisworks.Api;
using System;
using System.Linq;

namespace Assemble.Publisher.Navisworks.Extractors
{
    internal class IfcNames
    {
        /// <summary>
        /// The ClassDisplayName for an Ifc file is the INSTANCE_TYPE holding the geometry & attributes & properties.
        /// </summary>
        public static string RawCategoryName(ModelItem modelItem)
        {
            return modelItem.ClassDisplayName;
        }

        const string IfcCBlockRefCategory = "Block Reference";

       /// <summary>
       /// Returns the item itself when its ClassName is lcifcproduct (case-insensitive), otherwise
       /// the first ancestor with that class. If neither matches it falls back to the item itself,
       /// so a non-null input never yields null.
       /// </summary>
       public ModelItem GetIfcProductItem(ModelItem modelItem)
        {
            var ifcProductItem = modelItem;
            if (modelItem.ClassName.Equals("lcifcproduct", StringComparison.OrdinalIgnoreCase))
            {
                return ifcProductItem;
            }
            ifcProductItem = modelItem.Ancestors.FirstOrDefault(s =>
                s.ClassName.Equals("lcifcproduct", StringComparison.OrdinalIgnoreCase));
            if (ifcProductItem != null)
            {
                return ifcProductItem;
            }
            return modelItem;
        }

        public string GetCategoryName(ModelItem modelItem)
        {
            string categoryName = RawCategoryName(modelItem);
            // Checks run in order: the exact proxy name first, then the case-sensitive ACPP
            // prefixes, then the lowercased switch. For example, a class named ACPPPIPEELBOW
            // returns Piping and never reaches the switch.
            if (categoryName.Equals("IFCBUILDINGELEMENTPROXY"))
            {
                return "IFC Building Elements";
            }

            if (categoryName.StartsWith("ACPPSTRUCTURE"))
            {
                return "Structural";
            }

            if (categoryName.StartsWith("ACPPPIPE"))
            {
                return "Piping";
            }

            if (categoryName.StartsWith("ACPPCONNECTOR"))
            {
                return "Connector";
            }

            // Lowercasing makes these matches case-insensitive. The listed drawing classes map to
            // null, and any unlisted name is returned unchanged with its original casing.
            switch (categoryName.ToLower())
            {
                case "arc":
                case "arc set":
                case "ellipse":
                case "center line":
                case "multileader":
                case "circle":
                case "spline":
                case "dimension":
                case "point set":
                case "line":
                case "text":
                case "line set":
                case "polyline":
                case "mtext":
                case "shape":
                case "polyface mesh":
                    return null;
                case "ifcelementassembly":
                    return "Element Assembly";
                case "ifcmechanicalfastener":
                    return "Mechanical Fastener";
                case "ifcreinforcingbar":
                    return "Reinforcements";
                case "ifcfastener":
                    return "Welds";
                default:
                    return categoryName;
            }
        }

        public string GetFamilyName(ModelItem modelItem, bool is12D)
        {
            // Only is12D sources use the IFC DESCRIPTION attribute; a missing or blank value, or
            // any other source, gives null.
            if (is12D)
            {
                string description = modelItem.GetPropertyValueString("IFC", "DESCRIPTION");
                if (!string.IsNullOrWhiteSpace(description))
                {
                    return description;
                }
            }

            return null;
        }

        public string GetTypeName(ModelItem modelItem, bool is12D)
        {
            // For is12D sources a non-blank IFC OBJECTTYPE wins; otherwise the type is derived
            // from the class name below, as for other sources.
            if (is12D)
            {
                string type = modelItem.GetPropertyValueString("IFC", "OBJECTTYPE");
                if (!string.IsNullOrWhiteSpace(type))
                {
                    return type;
                }
            }

            string categoryName = RawCategoryName(modelItem);
            if (categoryName.StartsWith("ACPPSTRUCTURE"))
            {
                // Strips the prefix and capitalises the first letter, so ACPPSTRUCTUREMEMBER
                // becomes member, then Member. A one-character remainder stays lowercase, and an
                // exact ACPPSTRUCTURE gives an empty string.
                string type = categoryName.Replace("ACPPSTRUCTURE", "").ToLower();
                if (type.Length > 1)
                {
                    type = char.ToUpper(type[0]) + type.Substring(1);
                }

                return type;
            }

            if (categoryName.StartsWith("ACPPPIPE"))
            {
                // These two exact names get fixed labels before the generic prefix strip below, so
                // ACPPPIPE alone never produces an empty type.
                if (categoryName == "ACPPPIPE")
                {
                    return "Pipe";
                }

                if (categoryName == "ACPPPIPEINLINEASSET")
                {
                    return "Inline Asset";
                }

                // Like the structure branch, this one uses the item's class name.
                string type = categoryName.Replace("ACPPPIPE", "").ToLower();
                if (type.Length > 1)
                {
                    type = char.ToUpper(type[0]) + type.Substring(1);
                }

                return type;
            }

            if (categoryName == "IFCELEMENTASSEMBLY")
            {
                // An assembly is typed by its first child's display name; with no children the
                // result is null.
                return modelItem.Children.First?.DisplayName;
            }

            return null;
        }

        public string GetInstanceName(ModelItem modelItem)
        {
            return modelItem.GetItemName();
        }

        private static string FixUppercaseTypes(string rawType, string toRemove = null)
        {
            string type = toRemove == null ? rawType : rawType.Replace(toRemove, "");
            if (type.Length > 1)
            {
                type = char.ToUpper(type[0]) + type.Substring(1);
            }

            return type;
        }
    }
}
