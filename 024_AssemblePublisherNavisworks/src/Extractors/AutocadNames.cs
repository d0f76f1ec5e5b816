/*
 * Maps AutoCAD class display names to category, type and instance names. Plant classes starting
 * with "ACPP" get readable names, 2D drafting classes get no category, and inserts take the name
 * of their "Block" child.
 */
using Autodesk.Navisworks.Api;
using System.Linq;

namespace Assemble.Publisher.Navisworks.Extractors
{
    internal class AutocadNames
    {
        private const string AcadBlockRefCategory = "Block Reference";

        public static string RawCategoryName(ModelItem modelItem)
        {
            return modelItem.ClassDisplayName;
        }

        public string GetCategoryName(ModelItem modelItem)
        {
            var raw = RawCategoryName(modelItem);

            // These prefix checks are case-sensitive and run before the lowercase switch, so plant
            // classes never reach it.
            if (raw.StartsWith("ACPPSTRUCTURE")) return "Structural";
            if (raw.StartsWith("ACPPPIPE")) return "Piping";
            if (raw.StartsWith("ACPPCONNECTOR")) return "Connector";

            // Drafting kinds map to null, so callers that check names treat them as having no
            // category; an insert maps to "Block Reference".
            switch (raw.ToLower())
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
                case "insert":
                    return AcadBlockRefCategory;
                default:
                    return raw;
            }
        }

        /// <summary>
        /// For example, "ACPPSTRUCTUREBEAM" becomes "beam" and then "Beam". A one-letter remainder
        /// stays lowercase, and a raw name equal to the prefix gives an empty string.
        /// </summary>
        public string GetTypeName(ModelItem modelItem)
        {
            var raw = RawCategoryName(modelItem);
            if (raw.StartsWith("ACPPSTRUCTURE"))
            {
                var result = raw.Replace("ACPPSTRUCTURE", "").ToLower();
                if (result.Length > 1)
                    result = char.ToUpper(result[0]) + result.Substring(1);
                return result;
            }

            if (raw.StartsWith("ACPPPIPE"))
            {
                if (raw == "ACPPPIPE") return "Pipe";
                if (raw == "ACPPPIPEINLINEASSET") return "Inline Asset";
                // Like the structure branch, this one uses the item's class name.
                var result = raw.Replace("ACPPPIPE", "").ToLower();
                if (result.Length > 1)
                    result = char.ToUpper(result[0]) + result.Substring(1);
                return result;
            }
            
            // The match is exact and case-sensitive. The result is the display name of the first
            // child whose class is exactly "Block", or null when there is none.
            if (raw == "Insert")
            {
                var block = modelItem.Children.FirstOrDefault(child => child.ClassDisplayName == "Block");
                return block?.DisplayName;
            }

            return raw;
        }

        /// <summary>
        /// Inserts and unnamed items take their type name instead, which can be null. Other items
        /// keep their own name.
        /// </summary>
        public string GetInstanceName(ModelItem modelItem)
        {
            if (RawCategoryName(modelItem) == "Insert" || NavisworksExtensions.GetItemName(modelItem) == null)
            {
                return GetTypeName(modelItem);
            }
            return NavisworksExtensions.GetItemName(modelItem);
        }

        private static string FixUppercaseTypes(string rawType, string toRemove = null)
        {
            var result = toRemove == null ? rawType : rawType.Replace(toRemove, "");
            if (result.Length > 1)
                result = char.ToUpper(result[0]) + result.Substring(1);
            return result;
        }        
    }
}
