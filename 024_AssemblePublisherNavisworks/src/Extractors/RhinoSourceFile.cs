/*
 * Groups the visible geometry of a Rhino model into categories named mostly after layers. Each
 * grouped item becomes an instance object linked to a type per item name. The source file gathers
 * items, derives a category name for each, and yields one category per distinct name in sorted
 * order. Each category gets the same object id generator and geometry id generator and the base
 * class's NullTypesManager, and reuses types found there instead of creating them again. A
 * category emits a type object when it creates one for an item name, followed by instance objects
 * with their composed transforms.
 */
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Geometry;
using Assemble.Publisher.Common.Publishing;
using Autodesk.Navisworks.Api;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Assemble.Publisher.Navisworks.Extractors;

internal class RhinoSourceFile : BaseSourceFile, Assemble.Publisher.Common.ViewModels.Transfer.Publish.ICanSkipDetailItems
{
    public RhinoSourceFile(ModelItem rootNode, Units units, string filename, string name, double offsetX, double offsetY, double offsetZ)
        : base(rootNode, units, filename, name, offsetX, offsetY, offsetZ, Public.Data.Projects.Datasource.Microstation)
    {
        isRhino = true;
    }

    public RhinoSourceFile(Model model, double offsetX, double offsetY, double offsetZ)
        : this(model.RootItem, model.Units, model.SourceFileName, model.SourceFileName, offsetX, offsetY, offsetZ)
    {

    }

    private readonly IdGenerator _geometryIdGenerator = new();

    public bool SkipDetailItems { get; set; }

    public override IEnumerable<ICategory> GetCategories()
    {
        var uniqueCategories = GetUniqueCategoryModelItems();
        // Category names are sorted with the default string comparer; each lookup group keeps its
        // items in the order they were gathered.
        var names = uniqueCategories.Select(c => c.Key).OrderBy(name => name);
        foreach (var name in names)
        {
            yield return new RhinoCategory(name, uniqueCategories[name], PropertyFactory, ObjectIdGenerator, _geometryIdGenerator, NullTypesManager)
            {
                SourceDocumentId = SourceDocumentId,
                SourceFileName = Path.GetFileName(Name),
                GeometryExtractor = GeometryExtractor,
                ModelTransform = ModelTransform,
                OffsetX = OffsetX,
                OffsetY = OffsetY,
                OffsetZ = OffsetZ,
                Scale = Scale
            };
        }
    }

    private ILookup<string, ModelItem> GetUniqueCategoryModelItems()
    {
        return GetCategoryModelItems().ToLookup(GetCategoryName, mi => mi);
    }

    /// <summary>
    /// A visible root child with its own 3D geometry is taken directly; any other root child is
    /// searched for the containers that hold geometry.
    /// </summary>
    private IEnumerable<ModelItem> GetCategoryModelItems()
    {
        var categoryModelItems = new List<ModelItem>();
        foreach (var c in RootNode.Children.Where(c => !c.IsHidden))
        {
            if (SkipDetailItems && SkipByIgnoreString(c.DisplayName)) continue;
            if (c.HasGeometry3DSelf())
            {
                categoryModelItems.Add(c);
            }
            else
            {
                var instanceCategories = GetInstanceCategories(c);
                categoryModelItems.AddRange(instanceCategories);
            }
        }

        return categoryModelItems;
    }

    private List<ModelItem> GetInstanceCategories(ModelItem instance)
    {
        var categoryModelItems = new List<ModelItem>();
        foreach (var c in instance.Children.Where(c => !c.IsHidden))
        {
            if (SkipDetailItems && SkipByIgnoreString(c.DisplayName)) continue;

            // When a child has its own 3D geometry, the container itself is added, once, rather
            // than the child. A group holding meshes A and B yields only the group, while children
            // without geometry are searched deeper.
            if (c.HasGeometry3DSelf())
            {
                if (!categoryModelItems.Contains(instance))
                    categoryModelItems.Add(instance);
            }
            else
            {
                var instanceCategories = GetInstanceCategories(c);
                categoryModelItems.AddRange(instanceCategories);
            }
        }

        return categoryModelItems;
    }

    /// <summary>
    /// A name starting with mesh or solid, in any case, takes its own non-blank layer name.
    /// Otherwise, when the item has no layer, the layer of a parent that is not a file node is
    /// used. Mesh 3 on layer Walls gives Walls, while Box 1 on layer Walls keeps Box 1. Failing
    /// both, the display name is used.
    /// </summary>
    private string GetCategoryName(ModelItem modelItem)
    {
        var itemName = modelItem.DisplayName;
        var layerName = modelItem.GetPropertyValueString("layer", "layer_name");

        if (itemName.ToLowerInvariant().StartsWith("mesh") || itemName.ToLowerInvariant().StartsWith("solid"))
        {
            if (!string.IsNullOrWhiteSpace(layerName))
            {
                return layerName;
            }
        }

        if (string.IsNullOrWhiteSpace(layerName))
        {
            var parent = modelItem.Parent;
            if (!parent.ClassDisplayName.ToLowerInvariant().Equals("file"))
            {
                layerName = parent.GetPropertyValueString("layer", "layer_name");
                
                if (!string.IsNullOrWhiteSpace(layerName))
                    return layerName;
            }
        }

        return itemName;
    }
}

internal class RhinoCategory : NavisworksCategory
{
    private readonly List<ModelItem> _categoryModelItems;
    private readonly IdGenerator _objectIdGenerator;
    private readonly IdGenerator _geometryIdGenerator;
    private readonly NullTypesManager _nullTypeManager;

    public RhinoCategory(string name, IEnumerable<ModelItem> modelItems, NavisworksPropertyFactory propertyFactory, IdGenerator objectIdGenerator, IdGenerator geometryIdGenerator, NullTypesManager nullTypeManager)
    {
        Name = name;
        _categoryModelItems = modelItems.ToList();
        PropertyFactory = propertyFactory;
        _objectIdGenerator = objectIdGenerator;
        _geometryIdGenerator = geometryIdGenerator;
        _nullTypeManager = nullTypeManager;
    }

    public override int GetObjectCount(bool excludeHidden)
    {
        return _categoryModelItems.Count;
    }

    public override IEnumerable<IObject> Objects
    {
        get
        {
            // Before an item's instance, its type is looked up by item name. A name not yet in the
            // manager creates a type with no extra parameters, which is yielded ahead of the
            // instance. Items with no name get no type and a type id of 0.
            foreach (var modelItem in _categoryModelItems)
            {
                IObject assembleType = null;

                var itemName = modelItem.GetItemName();
                if (itemName != null && !_nullTypeManager.TryGetType(itemName, out assembleType))
                {
                    assembleType = _nullTypeManager.CreateType(itemName, SourceDocumentId, Array.Empty<Domain.Interfaces.IParameter>(), _objectIdGenerator);
                    _objectIdGenerator.RegisterId(assembleType.Id);

                    yield return assembleType;
                }

                var assembleInstance = CreateAssembleInstance(modelItem, assembleType);
                if (assembleInstance != null)
                    yield return assembleInstance;

                assembleType = null;
            }
        }
    }

    private IObject CreateAssembleInstance(ModelItem modelItem, IObject assembleType)
    {
        // Ids come from the item's instance hash code made non-negative, and the geometry id keeps
        // that value.
        var id = Math.Abs(modelItem.InstanceHashCode);
        var geometryId = id;
        var name = modelItem.GetItemName();
        var layerName = GetLayerName(modelItem);

        // With no layer on the item and a parent that is not a file node, both the layer and the
        // id switch to the parent's, and so do the handle and unique id; the geometry id stays the
        // item's.
        if (string.IsNullOrWhiteSpace(layerName))
        {
            var parent = modelItem.Parent;
            if (!parent.ClassDisplayName.ToLowerInvariant().Equals("file"))
            {
                layerName = GetLayerName(parent);

                id = Math.Abs(parent.InstanceHashCode);
            }
        }

        var handle = $"{id:X}";
        var instanceProperties = PropertyFactory.GetAllProperties(modelItem, InstancePropertyFilters().ToList()).ToList();
        instanceProperties.AddRange(PropertyFactory.GetIdentityProperties(handle, layerName, SourceDocumentId, SourceFileName, "Rhino", name, assembleType));

        // The item's transform is composed with each ancestor's in the order Ancestors yields
        // them, skipping file nodes and ancestors without a transform, and then with the model
        // transform.
        var newMatrix = modelItem.Transform.ToMatrix3D();

        foreach (var ancestor in modelItem.Ancestors)
        {
            if (ancestor.ClassDisplayName.ToLowerInvariant().Equals("file")) continue;

            if (ancestor.Transform == null) continue;

            var aMatrix = ancestor.Transform.ToMatrix3D();
            newMatrix.Append(aMatrix);
        }

        newMatrix.Append(ModelTransform);
        // The source offsets are subtracted from the translation before the uniform scale is
        // appended, so the offset is scaled too: a translation X of 10 with OffsetX 4 and Scale 2
        // ends at 12.
        newMatrix.OffsetX -= OffsetX;
        newMatrix.OffsetY -= OffsetY;
        newMatrix.OffsetZ -= OffsetZ;

        var geometryTransform = newMatrix;
        geometryTransform.Scale(new System.Windows.Media.Media3D.Vector3D(Scale, Scale, Scale));

        return new Document.NavisworksObject
        {
            Id = id,
            Name = name,
            IsType = false,
            UniqueId = handle,
            TypeId = assembleType?.Id ?? 0,
            TypeParameterNames = assembleType?.Parameters.Select(p => p.Name),
            Parameters = instanceProperties,
            SourceDocumentId = SourceDocumentId,
            GeometryId = geometryId,
            GeometryTransform = geometryTransform,
            Geometry = new Lazy<Mesh>(() => GeometryExtractor?.GetGeometry(modelItem.GetGeometry3D(), modelItem.Transform.ToMatrix3D(), true, OffsetX, OffsetY, OffsetZ, false, 1))
        };
    }

    /// <summary>
    /// Properties in these categories are not copied onto the instance.
    /// </summary>
    private static IEnumerable<PropertyFilter> InstancePropertyFilters()
    {
        yield return PropertyFilter.ExludeCategory("Item");
        yield return PropertyFilter.ExludeCategory("Transform");
        yield return PropertyFilter.ExludeCategory("Material");
        yield return PropertyFilter.ExludeCategory("TimeLiner");
        yield return PropertyFilter.ExludeCategory("Geometry");
    }

    /// <summary>
    /// Collects visible descendants of the root that are either direct children with their own 3D
    /// geometry or items whose 3D geometry lies only in their children, each added once.
    /// </summary>
    private static IEnumerable<ModelItem> GetModelItems(ModelItem root)
    {
        IList<ModelItem> geometryModelItems = new List<ModelItem>();
        var children = root.Descendants;

        foreach (var modelItem in children.Where(c => !c.IsHidden))
        {
            if (modelItem.Parent.Equals(root))
            {
                if (modelItem.HasGeometry3DSelf())
                {
                    if (!geometryModelItems.Contains(modelItem))
                        geometryModelItems.Add(modelItem);
                }
            }

            if (modelItem.HasGeometry3DChildrenOnly())
            {
                if (!geometryModelItems.Contains(modelItem))
                    geometryModelItems.Add(modelItem);
            }
        }

        return geometryModelItems;
    }
}
