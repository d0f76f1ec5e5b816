/*
 * Turns Navisworks model items from a SmartPlant 3D category into Assemble objects: a type object
 * for each distinct display-name prefix, followed by an instance per item. Type ids are derived
 * from a SHA-256 hash of that prefix and reserved in the instance id generator so instance ids do
 * not take them. Instance ids and unique ids come from the item's SP3d Moniker when present, with
 * generated ids as the fallback. Each instance carries its filtered and identity properties, the
 * scaled model transform, and a mesh extracted on first use through a SmartPlant geometry filter.
 */
namespace Assemble.Publisher.Navisworks.Extractors;

using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Media3D;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Publisher.Common.Publishing;
using Assemble.Publisher.Navisworks.Document;
using Autodesk.Navisworks.Api;
using Domain.Interfaces;
using NLog;
using INwCategory = Autodesk.Navisworks.Api.Interop.ComApi.InwOaCategory;
using NwCategory = Autodesk.Navisworks.Api.Interop.ComApi.InwOaPropertyVec;
using NwModel = Autodesk.Navisworks.Api.Interop.ComApi.InwOpModel2;
using NwObject = Autodesk.Navisworks.Api.Interop.ComApi.InwOaFragment3;
using NwProperty = Autodesk.Navisworks.Api.Interop.ComApi.InwOaProperty;
using NwUniqueCategoryId = Autodesk.Navisworks.Api.Interop.ComApi.nwEPropertyAlias;
using ICategory = Assemble.Dto.Contracts.Interfaces.ICategory;
using IParameter = Domain.Interfaces.IParameter;
using Mesh = Public.Data.Geometry.Mesh;

/// <summary>
/// A collection of objects for a single SmartPlant category.
/// </summary>
internal class SmartPlantCategory : NavisworksCategory
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly IEnumerable<ModelItem> _categoryModelItems;
    private readonly IdGenerator _instanceIdGenerator;
    private readonly IdGenerator _geometryIdGenerator;

    private Dictionary<ulong, Matrix3D> _instanceTransforms = new();

    private Dictionary<ulong, long> _geometryIdMap = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="SmartPlantCategory"/> class.
    /// </summary>
    /// <param name="name">The category name.</param>
    /// <param name="categoryModelItems">The model items of the category.</param>
    /// <param name="propertyFactory">The property factory.</param>
    /// <param name="instanceIdGenerator">The instance id generator.</param>
    /// <param name="geometryIdGenerator">The geometry id generator.</param>
    public SmartPlantCategory(
        string name,
        IEnumerable<ModelItem> categoryModelItems,
        NavisworksPropertyFactory propertyFactory,
        IdGenerator instanceIdGenerator,
        IdGenerator geometryIdGenerator)
    {
        // Kept as given; GetObjectCount and Objects each enumerate this sequence.
        _categoryModelItems = categoryModelItems;
        _instanceIdGenerator = instanceIdGenerator;
        _geometryIdGenerator = geometryIdGenerator;
        Name = name;
        PropertyFactory = propertyFactory;
    }

    private static string GetCategoryName(ModelItem layerNode)
    {
        // With SmartPlant files, we know the category,
        // since we are doing a selection by PropertyCategory.
        return layerNode.DisplayName;
    }

    /// <summary>
    /// Gets the count of object.
    /// </summary>
    /// <param name="excludeHidden"></param>
    /// <returns></returns>
    public override int GetObjectCount(bool excludeHidden)
    {
        return _categoryModelItems.Count();
    }

    /// <summary>
    /// Gets a collection of all objects in this category.
    /// </summary>
    /// <returns>the collection.</returns>
    public override IEnumerable<IObject> Objects
    {
        get
        {
            // A new hash object and type map are made per enumeration, so each walk of Objects
            // yields its types again.
            SHA256 sha = SHA256.Create();
            Dictionary<long, IObject> assembleTypes = new();

            foreach (var modelItem in _categoryModelItems)
            {
                IObject? assembleType = null;

                // Use the item display name up to the first hyphen.
                var typeSource = modelItem.DisplayName;
                // Everything before the first hyphen is the type source, e.g. "Pump-101" gives
                // "Pump"; with no hyphen, or a hyphen at position 0, the whole display name is
                // used.
                int index = typeSource.IndexOf('-');
                if (index > 0)
                {
                    typeSource = typeSource.Substring(0, index);
                }

                // The first eight bytes of the SHA-256 digest form the key, and masking with
                // long.MaxValue clears the sign bit so the key is never negative.
                var typeKey = BitConverter.ToInt64(sha.ComputeHash(Encoding.UTF8.GetBytes(typeSource)), 0) & long.MaxValue;
                // Registering the key reserves it in the instance generator, so a later generated
                // instance id does not match a type id; the result is not needed because the same
                // prefix always gives the same key.
                _instanceIdGenerator.RegisterId(typeKey);
                if (!assembleTypes.TryGetValue(typeKey, out assembleType))
                {
                    assembleType = CreateAssembleType(modelItem, typeKey, typeSource);
                    if (!assembleTypes.ContainsValue(assembleType))
                    {
                        assembleTypes[typeKey] = assembleType;
                        yield return assembleType;
                    }
                }

                // The instance follows its type, so consumers see the type before any instance
                // that refers to it.
                IObject? assembleInstance = CreateAssembleInstance(modelItem, assembleType);

                if (assembleInstance != null)
                {
                    yield return assembleInstance;
                }

                assembleType = null;

            }
        }
    }

    private IObject CreateAssembleType(ModelItem instance, long typeId, string? typeName)
    {
        List<IParameter> parameters = new();
        parameters.Add(new EditableParameter("Source Document Id", SourceDocumentId, ParameterType.Integer, "", null));
        parameters.Add(new EditableParameter("Unique Type Id", typeId.ToString(), ParameterType.String, "", null));

        string? systemName = "Unknown";

        string? systemPath = instance.GetPropertyValueString("SP3D", "System Path");

        // The family name is the second segment of the path, e.g. "Root\Piping\Line1" gives
        // "Piping"; a path without a backslash leaves "Unknown".
        if (!string.IsNullOrWhiteSpace(systemPath))
        {
            string[] parts = systemPath.Split('\\');

            if (parts.Length > 1)
            {
                systemName = parts[1];
            }
        }
        else
        {
            // Folder Path is consulted only when System Path is blank.
            string? folderPath = instance.GetPropertyValueString("SP3D", "Folder Path");

            if (!string.IsNullOrWhiteSpace(folderPath))
            {
                string[] parts = folderPath.Split('\\');

                if (parts.Length > 1)
                {
                    systemName = parts[1];
                }
            }
        }

        if (systemName.Equals("Unknown"))
        {
            // The parent's class name is used only when neither path gave a name; it may be null,
            // in which case Family Name is not added.
            ModelItem parent = instance.Parent;
            if (parent != null)
            {
                systemName = parent.GetPropertyValueString("LcOaNode", "LcOaSceneBaseClassUserName");
            }
        }

        // Could be instance property if multiple systems are collapsed to a single type;
        // otherwise, type property.

        if (typeName != null)
        {
            if (parameters.Where(c => c.Name.Equals("Type Name")).ToList().Count == 0)
            {
                parameters.Add(new EditableParameter("Type Name", typeName, ParameterType.String, "", null));
            }
        }

        if (systemName != null)
        {
            if (parameters.Where(c => c.Name.Equals("Family Name")).ToList().Count == 0)
            {
                parameters.Add(new EditableParameter("Family Name", systemName, ParameterType.String, "", null));
            }
        }

        // A type object uses the hashed key as its own id and as its TypeId, and its decimal text
        // as its unique id.
        NavisworksObject navisworksObject = new()
        {
            Id = typeId,
            Name = typeName,
            UniqueId = typeId.ToString(),
            IsType = true,
            TypeId = typeId,
            Parameters = parameters,
        };

        return navisworksObject;
    }

    private IEnumerable<IParameter> GetTypeProperties(string? typeName)
    {
        // Yields an empty sequence.
        yield break;
    }

    private IObject? CreateAssembleInstance(
        ModelItem modelItem,
        IObject? assembleType = null)
    {
        long instanceId = GetInstanceId(modelItem);
        string handle = $"{instanceId:X}";
        string name = modelItem.DisplayName;
        long geometryId = _geometryIdGenerator.GenerateId();
        // Prefers a moniker-based unique id; when none is found, the hex handle is used below.
        string? smartPlantUniqueId = GetSmartPlantUniqueId(modelItem);

        List<IParameter> properties = PropertyFactory.GetAllProperties(modelItem, InstancePropertyFilters().ToList(), 1).ToList();
        string? layerName = GetLayerName(modelItem);

        properties.AddRange(
            PropertyFactory.GetIdentityProperties(
                handle,
                layerName,
                SourceDocumentId,
                SourceFileName,
                "SmartPlant 3D",
                name,
                assembleType));

        SmartPlantGeometryFilter filter = new(modelItem);

        // Unlike PDS instances, no per-item or ancestor transform is combined here: only the model
        // transform, scaled uniformly.
        Matrix3D geometryTransform = ModelTransform;
        geometryTransform.Scale(new Vector3D(Scale, Scale, Scale));

        NavisworksObject obj = new()
        {
            Id = instanceId,
            UniqueId = string.IsNullOrWhiteSpace(smartPlantUniqueId) ? handle : smartPlantUniqueId,
            Name = modelItem.DisplayName,
            IsType = false,
            TypeId = assembleType?.Id ?? 0,
            TypeParameterNames = assembleType?.Parameters.Select(p => p.Name) ?? Array.Empty<string>(),
            Parameters = properties,
            SourceDocumentId = SourceDocumentId,
            GeometryId = geometryId,
            GeometryTransform = geometryTransform,
            Geometry = new Lazy<Mesh?>(() => GeometryExtractor?.GetGeometry(
                modelItem.GetGeometry3D(),
                modelItem.Transform.ToMatrix3D(),
                false,
                OffsetX,
                OffsetY,
                OffsetZ,
                false,
                1,
                filter))
        };

        return obj;
    }

    private string? GetSmartPlantUniqueId(ModelItem modelItem)
    {
        // For SmartPlant files, the moniker has got to define uniqueness.  Especially for non-categorized items like imported steel.
        string? handle = modelItem.GetPropertyValueString("SP3D", "SP3d Moniker");

        if (string.IsNullOrWhiteSpace(handle) && modelItem.Parent != null)
        {
            // Without its own moniker the item borrows its parent's plus its display name; a
            // parent with no moniker gives "_" + name, because concatenating null yields an empty
            // string.
            handle = modelItem.Parent.GetPropertyValueString("SP3D", "SP3d Moniker") + "_" + modelItem.DisplayName;
        }

        if (!string.IsNullOrWhiteSpace(handle))
        {
            // The source file name is prefixed when known, e.g. "Plant.vue_" + moniker.
            string fileName = GetSourceFileName(modelItem);
            if (fileName != String.Empty)
            {
                handle = fileName + "_" + handle;
            }
        }

        // Handles longer than 256 characters are cut to their first 256.
        if (handle != null && handle.Length > 256)
        {
            handle = handle.Substring(0, 256);
        }

        return handle;
    }

    private long GetInstanceId(ModelItem instance)
    {
        string? smp_moniker = instance.GetPropertyValueString("SP3D", "SP3d Moniker");

        if (smp_moniker != null)
        {
            // The moniker's hash becomes the id when the generator accepts it; otherwise a fresh
            // id is generated.
            long instanceId = HashedId.GetHash(smp_moniker);

            if (!_instanceIdGenerator.RegisterId(instanceId))
            {
                instanceId = _instanceIdGenerator.GenerateId();
            }

            return instanceId;
        }
        else
        {
            return _instanceIdGenerator.GenerateId();
        }

    }

    /// <summary>
    /// Returns the property filters for filtering out properties to expose.
    /// </summary>
    /// <returns>The property filters.</returns>
    private static IEnumerable<PropertyFilter> InstancePropertyFilters()
    {
        // Compared with the PDS filters, Geometry and DrawingTransform stay in while Layer and
        // TimeLiner are left out.
        yield return PropertyFilter.ExludeCategory("Item");
        yield return PropertyFilter.ExludeCategory("Transform");
        yield return PropertyFilter.ExludeCategory("Layer");
        yield return PropertyFilter.ExludeCategory("Material");
        yield return PropertyFilter.ExludeCategory("TimeLiner");
    }
}
