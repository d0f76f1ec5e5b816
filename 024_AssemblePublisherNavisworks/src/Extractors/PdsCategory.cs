/*
 * Turns Navisworks model items that carry PDS Component Data into Assemble objects: a type object
 * the first time each type name is seen, then one instance per item. The kind of item (Piping,
 * Equipment or Structural) is inferred from which PDS properties exist, and the type and instance
 * names follow from that kind. Instance ids come from a hex DMRS handle when the shared id
 * generator accepts it, otherwise from a freshly generated id. Each instance gets its filtered
 * properties plus identity properties, a transform built from its own, its ancestors' and the
 * model's transforms, and a mesh that is extracted only on first use.
 */
namespace Assemble.Publisher.Navisworks.Extractors;

using System.Globalization;
using System.Windows.Media.Media3D;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Publisher.Common.Publishing;
using Assemble.Publisher.Navisworks.Document;
using Autodesk.Navisworks.Api;
using Domain.Interfaces;
using ICategory = Assemble.Dto.Contracts.Interfaces.ICategory;
using IParameter = Domain.Interfaces.IParameter;
using Mesh = Public.Data.Geometry.Mesh;

/// <summary>
/// Represents a collection of model items that have PDS Component Data.
/// </summary>
internal class PdsCategory : NavisworksCategory
{
    /// <summary>
    /// Snapshot of the items, taken in the constructor, so the count and every enumeration of
    /// Objects see the same list.
    /// </summary>
    private readonly IEnumerable<ModelItem> _categoryModelItems;
    private readonly IdGenerator _objectIdGenerator;
    private readonly IdGenerator _geometryIdGenerator;
    /// <summary>
    /// Shared store of generated types, so one type name maps to one type object across the
    /// enumeration.
    /// </summary>
    private readonly NullTypesManager _nullTypeManager;

    /// <summary>
    /// Initializes a new instance of the <see cref="PdsCategory"/> class.
    /// </summary>
    /// <param name="name">The category name.</param>
    /// <param name="categoryModelItems">The model items of the category.</param>
    /// <param name="propertyFactory">The property factory.</param>
    /// <param name="objectIdGenerator">The object id generator.</param>
    /// <param name="geometryIdGenerator">The geometry id generator.</param>
    /// <param name="nullTypeManager">The manager of generated types.</param>
    public PdsCategory(
        string name,
        IEnumerable<ModelItem> categoryModelItems,
        NavisworksPropertyFactory propertyFactory,
        IdGenerator objectIdGenerator,
        IdGenerator geometryIdGenerator,
        NullTypesManager nullTypeManager)
    {
        Name = name;
        PropertyFactory = propertyFactory;
        // ToList copies the incoming sequence once, so later changes to the source sequence do not
        // alter this category.
        _categoryModelItems = categoryModelItems.ToList();
        _objectIdGenerator = objectIdGenerator;
        _geometryIdGenerator = geometryIdGenerator;
        _nullTypeManager = nullTypeManager;
    }

    /// <summary>
    /// Gets the count of object.
    /// </summary>
    /// <param name="excludeHidden"></param>
    /// <returns></returns>
    public override int GetObjectCount(bool excludeHidden)
    {
        // Counts the stored snapshot; the excludeHidden argument does not change the result here.
        return _categoryModelItems.Count();
    }

    /// <summary>
    /// Gets a collection of all <see cref="IObject"/> in this category.
    /// </summary>
    /// <returns>the collection.</returns>
    public override IEnumerable<IObject> Objects
    {
        get
        {
            // Objects are yielded lazily, so ids are generated and registered only as the caller
            // walks the sequence.
            foreach (ModelItem modelItem in _categoryModelItems)
            {
                IObject? assembleType = null;
                string? typeName = GetTypeName(modelItem);
                if (typeName != null)
                {
                    // A type is yielded only when the manager does not already hold it, so each
                    // type name is emitted once; later items with the same name just reuse its id.
                    if (!_nullTypeManager.TryGetType(typeName, out assembleType))
                    {
                        assembleType = _nullTypeManager.CreateType(
                            typeName,
                            SourceDocumentId,
                            Enumerable.Empty<IParameter>(),
                            _objectIdGenerator);
                        yield return assembleType;
                    }
                }

                // The instance is yielded after its type, so a consumer always meets a type before
                // any instance that refers to it.
                IObject? assembleInstance = CreateAssembleInstance(modelItem, assembleType);
                if (assembleInstance != null)
                {
                    yield return assembleInstance;
                }

                assembleType = null;
            }
        }
    }

    /// <summary>
    /// Builds one instance object: id, unique id, name, properties and transforms are computed now,
    /// while the mesh is wrapped in a Lazy and read only when Geometry.Value is first accessed.
    /// </summary>
    private IObject? CreateAssembleInstance(ModelItem modelItem, IObject? assembleType)
    {
        long instanceId = GetInstanceId(modelItem);
        string? smartPlantUniqueId = GetUniqueId(modelItem);
        // Hex form of the id, e.g. 255 becomes "FF"; it serves as the fallback unique id and as
        // the identity handle.
        string handle = $"{instanceId:X}";

        Matrix3D matrix = NavisworksGeometryExtensions.ToMatrix3D(modelItem.Transform);

        // Apply any transformations in the hierarchy.
        foreach (ModelItem ancestor in modelItem.Ancestors)
        {
            // Ancestors whose class is "file" (in any letter case) are skipped, so file-level
            // transforms do not enter the instance transform.
            if (!ancestor.ClassDisplayName.Equals("file", StringComparison.OrdinalIgnoreCase)
                && ancestor.Transform != null)
            {
                // Append multiplies on the right, so the item's own transform is applied first and
                // each higher ancestor after it.
                matrix.Append(ancestor.Transform.ToMatrix3D());
            }
        }

        // The model transform is appended last, after the whole hierarchy.
        matrix.Append(ModelTransform);

        bool applyTransform = false;
        // The offsets are subtracted only when the combined matrix is not the identity; an
        // untransformed item keeps a zero translation and passes applyTransform as false.
        if (!matrix.IsIdentity)
        {
            applyTransform = true;
            matrix.OffsetX -= OffsetX;
            matrix.OffsetY -= OffsetY;
            matrix.OffsetZ -= OffsetZ;
        }

        // Matrix3D is a struct, so this assignment copies the matrix and the Scale below leaves
        // matrix itself unchanged.
        Matrix3D geometryTransform = matrix;
        geometryTransform.Scale(new Vector3D(Scale, Scale, Scale));

        NavisworksObject obj = new()
        {
            Id = instanceId,
            UniqueId = string.IsNullOrWhiteSpace(smartPlantUniqueId) ? handle : smartPlantUniqueId,
            Name = GetInstanceName(modelItem, Name),
            IsType = false,
            TypeId = assembleType?.Id ?? 0,
            TypeParameterNames = assembleType?.Parameters.Select(p => p.Name) ?? Array.Empty<string>(),
            Parameters = GetInstanceProperties(modelItem, assembleType, handle),
            SourceDocumentId = SourceDocumentId,
            GeometryId = _geometryIdGenerator.GenerateId(),
            GeometryTransform = geometryTransform,
            Geometry = new Lazy<Mesh?>(() => GeometryExtractor?.GetGeometry(
                    modelItem.GetGeometry3D(),
                    modelItem.Transform.ToMatrix3D(),
                    applyTransform,
                    OffsetX,
                    OffsetY,
                    OffsetZ,
                    false,
                    1,
                    null)),
        };

        return obj;
    }

    /// <summary>
    /// Gets the instance id for a model item.
    /// Never use the <c>modelItem.InstanceGuid</c> property - it does not work.
    ///
    /// The DMRS handle property is used when present and not yet registered;
    /// otherwise a new id is generated.
    /// </summary>
    /// <param name="modelItem"></param>
    /// <returns></returns>
    private long GetInstanceId(ModelItem modelItem)
    {
        // The DMRS value is read as hexadecimal text, e.g. "1A" parses to 26;
        // NumberStyles.HexNumber does not accept a "0x" prefix, so such text falls through to a
        // generated id.
        string? handle = modelItem.GetPropertyValueString("DMRS", "Value");

        if (handle != null && long.TryParse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var instanceId))
        {
            // RegisterId returning false means the handle cannot be used as this id, so a fresh id
            // replaces it.
            if (!_objectIdGenerator.RegisterId(instanceId))
            {
                instanceId = _objectIdGenerator.GenerateId();
            }

            return instanceId;
        }

        return _objectIdGenerator.GenerateId();
    }

    /// <summary>
    /// Gets the properties for a model item instance.
    /// </summary>
    /// <param name="modelItem">the model item.</param>
    /// <param name="assembleType">the type <see cref="IObject"/> of the model item if present.</param>
    /// <param name="handle">a handle.</param>
    /// <returns>the properties.</returns>
    private IEnumerable<IParameter> GetInstanceProperties(
        ModelItem modelItem,
        IObject? assembleType,
        string handle)
    {
        // PDS properties are filtered, then rewritten by TransformProperties, and materialised so
        // identity properties can be appended.
        List<IParameter> properties = TransformProperties(
            PropertyFactory.GetAllProperties(modelItem, InstancePropertyFilters().ToList(), 1))
            .ToList();

        string? layerName = GetLayerName(modelItem);

        properties.AddRange(
            PropertyFactory.GetIdentityProperties(
                handle,
                layerName,
                SourceDocumentId,
                SourceFileName,
                "PDS",
                string.Empty,
                assembleType));

        return properties;
    }

    /// <summary>
    /// Gets the transformed <see cref="IParameter"/> collection for a model item.
    /// </summary>
    /// <param name="allProperties">The collection of existing properties.</param>
    /// <returns>The transformed properties.</returns>
    private IEnumerable<IParameter> TransformProperties(
        IEnumerable<IParameter> allProperties)
    {
        foreach (IParameter property in allProperties)
        {
            if (property.Name == "Pipe Length")
            {
                // Only text ending in a space and a double quote is converted: "1,250.5 \"" loses
                // its last two characters and parses to 1250.5, returned as a Double named Length
                // with unit Inch in group Dimensions.
                if (property.Value is string length
                    && length.EndsWith(" \"")
                    && double.TryParse(length.Substring(0, length.Length - 2), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var lengthDouble))
                {
                    yield return new EditableParameter(
                        "Length",
                        lengthDouble,
                        ParameterType.Double,
                        "Inch",
                        "Dimensions");
                }
                else
                {
                    // Values that do not fit that pattern keep their original Pipe Length name and
                    // value.
                    yield return property;
                }
            }
            else
            {
                yield return property;
            }
        }
    }

    private static IEnumerable<PropertyFilter> InstancePropertyFilters()
    {
        // These categories are left out of the instance properties.
        yield return PropertyFilter.ExludeCategory("Item");
        yield return PropertyFilter.ExludeCategory("Geometry");
        yield return PropertyFilter.ExludeCategory("Transform");
        yield return PropertyFilter.ExludeCategory("Material");
        yield return PropertyFilter.ExludeCategory("DrawingTransform");
    }

    public static string? GetCategoryName(ModelItem modelItem)
    {
        // Items without a "PDS Component Data" category get no category name and thus no type or
        // instance name.
        PropertyCategory? pdsCategory = modelItem.PropertyCategories.FindCategoryByDisplayName("PDS Component Data");

        if (pdsCategory != null)
        {
            // The checks run in order, so an item that has 3D-OE and also Equip No is classed as
            // Piping.
            if (pdsCategory.Properties.FindPropertyByDisplayName("3D-OE") != null)
            {
                return "Piping";
            }

            // Both capitalisations of the property display name are tried.
            if (pdsCategory.Properties.FindPropertyByDisplayName("Equip No") != null
                || pdsCategory.Properties.FindPropertyByDisplayName("Equip no") != null)
            {
                return "Equipment";
            }

            if (pdsCategory.Properties.FindPropertyByDisplayName("Member No") != null
                || pdsCategory.Properties.FindPropertyByDisplayName("Member no") != null
                || pdsCategory.Properties.FindPropertyByDisplayName("Section") != null)
            {
                return "Structural";
            }
        }

        return null;
    }

    public static string? GetTypeName(ModelItem modelItem)
    {
        return GetTypeName(modelItem, GetCategoryName(modelItem));
    }

    public static string? GetTypeName(ModelItem modelItem, string? categoryName)
    {
        // Piping items with a Pipe Length become "Pipe" and other Piping items fall through to
        // "Pipe Component"; Structural items use their Section value; Equipment and unknown kinds
        // get no type.
        switch (categoryName)
        {
            case "Piping":
                if (modelItem.GetPropertyValueString("PDS Component Data", "Pipe Length") != null)
                {
                    return "Pipe";
                }

                break;
            case "Structural":
                return modelItem.GetPropertyValueString("PDS Component Data", "Section");
            default:
                return null;
        }

        return "Pipe Component";
    }

    /// <summary>
    /// Only Equipment and Structural yield a name; Structural prefers Member No and falls back to
    /// Section, and every other kind gets null.
    /// </summary>
    public static string? GetInstanceName(ModelItem modelItem, string? categoryName)
    {
        switch (categoryName)
        {
            case "Equipment":
                return modelItem.GetPropertyValueString("PDS Component Data", "Equip No");
            case "Structural":
                return modelItem.GetPropertyValueString("PDS Component Data", "Member No")
                    ?? modelItem.GetPropertyValueString("PDS Component Data", "Section");
            default:
                return null;
        }
    }
}
