/*
 * Dumps a Navisworks model to a JSON file: its file names, its units and the item tree. Each item
 * carries its identity, non-empty property categories, a geometry summary and its visible
 * children. The public ToJson builds the whole JObject tree in memory by recursing through the
 * private overload, and only then writes the file. An exception anywhere during traversal
 * therefore leaves no file written. GetValue turns each property's variant into a JSON-friendly
 * value and throws on unknown variant types.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api;
using Newtonsoft.Json.Linq;

namespace Assemble.Publisher.Navisworks;

public class NavisworksToJson
{
    public static bool StopAtRevitInstances = false;

    /// <summary>
    /// The root item is passed with a null parent so the recursive overload creates its object, and
    /// JToken.ToString writes the result as indented JSON.
    /// </summary>
    public static void ToJson(Model model, string pathName)
    {
        var modelJson = new JObject(
            new JProperty("FileName", model.FileName),
            new JProperty("SourceFileName", model.SourceFileName),
            new JProperty("Units", model.Units),
            new JProperty("RootItem", ToJson(null, model.RootItem))
        );

        File.WriteAllText(pathName, modelJson.ToString());
    }

    /// <summary>
    /// Recursively serializes an item and its visible subtree. When parent is null, a fresh object
    /// is created holding the display name, class names and InstanceHashCode. When an existing
    /// object is passed, the sections below are appended to it instead. Recursion depth equals the
    /// depth of the item tree.
    /// </summary>
    static JObject ToJson(JObject parent, ModelItem modelItem)
    {
        if (parent == null)
        {
            parent = new JObject(
                new JProperty("DisplayName", modelItem.DisplayName),
                new JProperty("ClassName", modelItem.ClassName),
                new JProperty("ClassDisplayName", modelItem.ClassDisplayName),
                new JProperty("InstanceHashCode", modelItem.InstanceHashCode)
            );
        }

        // Categories with no properties are left out, and the PropertyCategories key is omitted
        // entirely when every category is empty.
        if (modelItem.PropertyCategories.Any(c => c.Properties.Any()))
        {
            var categories = new JArray();
            parent.Add(new JProperty("PropertyCategories", categories));

            foreach (var category in modelItem.PropertyCategories.Where(c => c.Properties.Any()))
            {
                var categoryValue = ToJson(category);
                categories.Add(categoryValue);
            }
        }

        // Items without geometry get no Geometry key. The bounding box is written as Min and Max
        // corner objects beside the primitive types and count.
        if (modelItem.Geometry != null)
        {
            var min = new JObject(
                new JProperty("X", modelItem.Geometry.BoundingBox.Min.X),
                new JProperty("Y", modelItem.Geometry.BoundingBox.Min.Y),
                new JProperty("Z", modelItem.Geometry.BoundingBox.Min.Z)
            );

            var max = new JObject(
                new JProperty("X", modelItem.Geometry.BoundingBox.Max.X),
                new JProperty("Y", modelItem.Geometry.BoundingBox.Max.Y),
                new JProperty("Z", modelItem.Geometry.BoundingBox.Max.Z)
            );

            var boundingBox = new JObject(
                new JProperty("Min", min),
                new JProperty("Max", max)
            );

            var geometry = new JObject(
                new JProperty("PrimitiveTypes", modelItem.Geometry.PrimitiveTypes),
                new JProperty("PrimitiveCount", modelItem.Geometry.PrimitiveCount),
                new JProperty("BoundingBox", boundingBox)
            );

            parent.Add(new JProperty("Geometry", geometry));
        }

        // The Children array is added whenever any child exists, so an item whose children are all
        // hidden gets an empty array. Hidden children and their whole subtrees are skipped.
        if (modelItem.Children.Any())
        {
            var children = new JArray();

            parent.Add(new JProperty("Children", children));

            foreach (var item in modelItem.Children.Where(c => !c.IsHidden))
            {
                var itemData = ToJson(null, item);
                children.Add(itemData);
            }
        }

        return parent;
    }

    /// <summary>
    /// Writes the category's names and stable-id flags, and adds each stable id only when its
    /// matching flag is set. It then lists every property with its data type and converted value,
    /// nested under Value.
    /// </summary>
    static JObject ToJson(PropertyCategory category)
    {
        var categoryInfo = new JObject(
            new JProperty("DisplayName", category.DisplayName),
            new JProperty("Name", category.Name),
            new JProperty("HasStableId", category.HasStableId),
            new JProperty("HasInt64StableId", category.HasInt64StableId),
            new JProperty("HasStringStableId", category.HasStringStableId)
        );

        if (category.HasInt64StableId)
        {
            categoryInfo.Add(new JProperty("Int64StableId", category.GetInt64StableId()));
        }

        if (category.HasStringStableId)
        {
            categoryInfo.Add(new JProperty("StringStableId", category.GetStringStableId()));
        }

        var properties = new JArray();
        categoryInfo.Add(new JProperty("Properties", properties));

        foreach (var property in category.Properties)
        {
            var value = new JObject(
                    new JProperty("DataType", property.Value.DataType),
                    new JProperty("Value", GetValue(property.Value))
            );

            var propertyInfo = new JObject(
                new JProperty("DisplayName", property.DisplayName),
                new JProperty("Name", property.Name),
                new JProperty("Value", value)
            );

            properties.Add(propertyInfo);
        }

        return categoryInfo;
    }

    /// <summary>
    /// Maps a variant to a value a JProperty can hold. Numbers, booleans, strings and DateTime pass
    /// through, and named constants become their string form. 3D and 2D points become objects with
    /// X, Y and, for 3D, Z keys. A null variant yields null.
    /// </summary>
    public static object GetValue(VariantData value)
    {
        if (value == null)
        {
            return value;
        }

        switch (value.DataType)
        {
            case VariantDataType.None:
                return value.ToString();

            case VariantDataType.Double:
                return value.ToDouble();

            case VariantDataType.Int32:
                return value.ToInt32();

            case VariantDataType.Boolean:
                return value.ToBoolean();

            case VariantDataType.DisplayString:
                return value.ToDisplayString();

            case VariantDataType.DateTime:
                return value.ToDateTime();

            case VariantDataType.DoubleLength:
                return value.ToDoubleLength();

            case VariantDataType.DoubleAngle:
                return value.ToDoubleAngle();

            case VariantDataType.NamedConstant:
                return value.ToNamedConstant().ToString();

            case VariantDataType.IdentifierString:
                return value.ToIdentifierString();

            case VariantDataType.DoubleArea:
                return value.ToDoubleArea();

            case VariantDataType.DoubleVolume:
                return value.ToDoubleVolume();

            case VariantDataType.Point3D:
                return new JObject(new JProperty("X", value.ToPoint3D().X), new JProperty("Y", value.ToPoint3D().Y), new JProperty("Z", value.ToPoint3D().Z));

            case VariantDataType.Point2D:
                return new JObject(new JProperty("X", value.ToPoint2D().X), new JProperty("Y", value.ToPoint2D().Y));

            // An unrecognised data type throws ArgumentException. The exception propagates out of
            // the public ToJson and aborts the whole export before the file is written.
            default:
                throw new ArgumentException(string.Format("Unknown variant data type: {0}", value.DataType));
        }
    }
}
