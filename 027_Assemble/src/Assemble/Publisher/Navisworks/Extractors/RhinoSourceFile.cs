/*
 * Reads a Rhino model into categories of instance objects that share placeholder types.
 * RhinoSourceFile collects the visible items that carry their own 3D geometry, or the containers
 * directly holding such items. It groups them by a name derived from the layer or display name and
 * yields one RhinoCategory per name in ascending order. Each RhinoCategory then yields, per item,
 * a null type the first time its item name appears, followed by an instance. The instance id comes
 * from the item's instance hash code, and its transform combines the item's own, its ancestors'
 * and the model transform.
 */
namespace Assemble.Publisher.Navisworks.Extractors
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Assemble.Domain.Interfaces;
    using Assemble.Publisher.Common.ViewModels.Transfer.Publish;
    using Assemble.Publisher.Navisworks.Document;
    using Assemble.Wcf.Contracts.Interfaces;
    using Autodesk.Navisworks.Api;
    using ModelItem = Autodesk.Navisworks.Api.ModelItem;
    using Path = System.IO.Path;

    internal class RhinoSourceFile : BaseSourceFile, ICanSkipDetailItems
    {
        private readonly IdGenerator _geometryIdGenerator = new IdGenerator();

        public RhinoSourceFile(ModelItem rootNode, Units units, string filename, string name, double offsetX, double offsetY, double offsetZ)
            : base(rootNode, units, filename, name, offsetX, offsetY, offsetZ, Public.Data.Projects.Datasource.Navisworks)
        {
            isRhino = true;
        }
        public RhinoSourceFile(Model model, double offsetX, double offsetY, double offsetZ)
            : this(model.RootItem, model.Units, model.SourceFileName, model.SourceFileName, offsetX, offsetY, offsetZ)
        { }

        public bool SkipDetailItems { get; set; }

        public override IEnumerable<ICategory> GetCategories()
        {
            // The lookup is built once per enumeration, and Select over its groupings gives each
            // key exactly once.
            ILookup<string, ModelItem> uniqueCategories = GetUniqueCategoryModelItems();

            var orderedCategories = uniqueCategories
                .Select(c => c.Key)
                .OrderBy(name => name);

            foreach (string categoryName in orderedCategories)
            {
                // Types are looked up by name in NullTypesManager, so when it is the same object
                // for every category, a type name already seen in an earlier category is not
                // yielded again.
                yield return new RhinoCategory(categoryName, uniqueCategories[categoryName], PropertyFactory, ObjectIdGenerator, _geometryIdGenerator, NullTypesManager)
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
            return GetCategoryModelItems().ToLookup(c => GetCategoryName(c), mi => mi);
        }

        private IEnumerable<ModelItem> GetCategoryModelItems()
        {
            var models = new List<ModelItem>();

            foreach (ModelItem modelItem in RootNode.Children.Where(c => !c.IsHidden))
            {
                if (SkipDetailItems && SkipByIgnoreString(modelItem.DisplayName))
                    continue;

                // A top-level item with its own 3D geometry is taken directly; otherwise the
                // search below it returns containers rather than leaves.
                if (modelItem.HasGeometry3DSelf())
                {
                    models.Add(modelItem);
                }
                else
                {
                    List<ModelItem> instances = GetInstanceCategories(modelItem);
                    models.AddRange(instances);
                }
            }

            return models;
        }

        private List<ModelItem> GetInstanceCategories(ModelItem instance)
        {
            var models = new List<ModelItem>();

            foreach (ModelItem modelItem in instance.Children.Where(c => !c.IsHidden))
            {
                if (SkipDetailItems && SkipByIgnoreString(modelItem.DisplayName))
                    continue;

                // When any child has its own geometry, the container itself is added once and that
                // child is not. Siblings without geometry are still searched, so nested containers
                // can be added alongside it. For example, Group > Mesh adds Group, while Group >
                // Sub > Mesh adds Sub.
                if (modelItem.HasGeometry3DSelf())
                {
                    if (!models.Contains(instance))
                        models.Add(instance);
                }
                else
                {
                    List<ModelItem> instances = GetInstanceCategories(modelItem);
                    models.AddRange(instances);
                }
            }

            return models;
        }

        private string GetCategoryName(ModelItem modelItem)
        {
            string categoryName = modelItem.DisplayName;
            var layerName = modelItem.GetPropertyValueString("layer", "layer_name");
            // Items named mesh... or solid... take their own layer name when it is set. Otherwise
            // an item with no layer of its own tries its parent's layer, unless the parent is the
            // File node, and then falls back to its display name. For example, "Mesh 12" on layer
            // Walls gives Walls, "Box" on layer Walls stays "Box", and "Box" without a layer under
            // a parent on layer Roof gives Roof.
            if (categoryName.ToLowerInvariant().StartsWith("mesh") || categoryName.ToLowerInvariant().StartsWith("solid"))
            {
                if (!string.IsNullOrEmpty(layerName))
                    return layerName;
            }

            if (string.IsNullOrEmpty(layerName))
            {
                ModelItem parent = modelItem.Parent;
                if (!parent.ClassDisplayName.ToLowerInvariant().Equals("file"))
                {
                    layerName = parent.GetPropertyValueString("layer", "layer_name");
                    if (!string.IsNullOrEmpty(layerName))
                        return layerName;
                }
            }
            return categoryName;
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
            // Counts the stored items; excludeHidden is not used.
            return this._categoryModelItems.Count;
        }

        public override IEnumerable<IObject> Objects
        {
            get
            {
                foreach (ModelItem modelItem in _categoryModelItems)
                {
                    IObject assembleType = null;
                    // The item name doubles as the type name, and a null name leaves the instance
                    // without a type.
                    var className = modelItem.GetItemName();
                    if (className != null)
                    {
                        if (_nullTypeManager.TryGetType(className, out assembleType) == false)
                        {
                            assembleType = _nullTypeManager.CreateType(className, SourceDocumentId,
                                Array.Empty<IParameter>(), _objectIdGenerator);

                            _objectIdGenerator.RegisterId(assembleType.Id);
                            // The type is yielded only when it is first created, immediately
                            // before the instance that first refers to it.
                            yield return assembleType;
                        }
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
            // The instance and geometry ids both start as the absolute instance hash code. For
            // example, a hash of -255 gives id 255 and UniqueId "FF".
            int instanceId = Math.Abs(modelItem.InstanceHashCode);
            var geometryId = instanceId;
            string name = modelItem.GetItemName();
            string layer = GetLayerName(modelItem);
            // When the item has no layer and its parent is not the File node, both the layer and
            // the instance id come from the parent, while geometryId keeps the item's own hash.
            if (string.IsNullOrEmpty(layer))
            {
                ModelItem parent = modelItem.Parent;
                if (!parent.ClassDisplayName.ToLowerInvariant().Equals("file"))
                {
                    layer = GetLayerName(parent);
                    instanceId = Math.Abs(parent.InstanceHashCode);
                }
            }
            
            string uniqueId = instanceId.ToString("X");
            var properties = PropertyFactory.GetAllProperties(modelItem,
                InstancePropertyFilters().ToList()).ToList();
            properties.AddRange(PropertyFactory.GetIdentityProperties(uniqueId, layer, SourceDocumentId, SourceFileName, "Rhino", name, assembleType));

            // Starts from the item's own transform and appends each non-File ancestor's transform,
            // skipping ancestors with no transform, and then the model transform. Append
            // multiplies on the right, so the item transform is applied first.
            var transform = modelItem.Transform.ToMatrix3D();
            foreach (ModelItem ancestor in modelItem.Ancestors)
            {
                if (!ancestor.ClassDisplayName.ToLowerInvariant().Equals("file"))
                {
                    if (ancestor.Transform != default(Transform3D))
                    {
                        transform.Append(ancestor.Transform.ToMatrix3D());
                    }
                }
            }

            // Append model transformation
            transform.Append(ModelTransform);

            // The offsets are subtracted after all transforms, so they shift the final translation
            // in model coordinates.
            transform.OffsetX -= OffsetX;
            transform.OffsetY -= OffsetY;
            transform.OffsetZ -= OffsetZ;
            var geometryTransform = transform;
            // Scale is appended after the offset shift, so the translation is scaled along with
            // the geometry.
            geometryTransform.Scale(new System.Windows.Media.Media3D.Vector3D(Scale, Scale, Scale));

            // TypeParameterNames lists the type's parameter names when a type exists and is null
            // otherwise. Geometry is lazy and receives only the item's own transform plus the
            // offsets.
            return new NavisworksObject
            {
                Id = instanceId,
                Name = name,
                IsType = false,
                UniqueId = uniqueId,
                TypeId = assembleType != null ? assembleType.Id : 0,
                TypeParameterNames = assembleType != null ? assembleType.Parameters.Select(p => p.Name) : null,
                Parameters = properties,
                SourceDocumentId = SourceDocumentId,

                GeometryId = geometryId,
                GeometryTransform = geometryTransform,
                Geometry = new Lazy<Public.Data.Geometry.Mesh>(() => GeometryExtractor?.GetGeometry(
                    modelItem.GetGeometry3D(),
                    modelItem.Transform.ToMatrix3D(),
                    isRhino: true,
                    OffsetX, OffsetY, OffsetZ))
            };
        }

        /// <summary>
        /// Unlike the PDMS list, this one does not exclude the DrawingTransform category.
        /// </summary>
        private static IEnumerable<PropertyFilter> InstancePropertyFilters()
        {
            yield return PropertyFilter.ExludeCategory("Item");
            yield return PropertyFilter.ExludeCategory("Transform");
            yield return PropertyFilter.ExludeCategory("Material");
            yield return PropertyFilter.ExludeCategory("TimeLiner");
            yield return PropertyFilter.ExludeCategory("Geometry");
        }
        

        private static IEnumerable<ModelItem> GetModelItems(ModelItem root)
        {
            IList<ModelItem> items = new List<ModelItem>();

            foreach (ModelItem modelItem in root.Descendants.Where(c => !c.IsHidden))
            {
                if (modelItem.Parent.Equals(root) && modelItem.HasGeometry3DSelf())
                {
                    if (!items.Contains(modelItem))
                    {
                        items.Add(modelItem);
                    }
                }

                if (modelItem.HasGeometry3DChildrenOnly())
                {
                    if (!items.Contains(modelItem))
                    {
                        items.Add(modelItem);
                    }
                }
            }
            return items;
        }
    }
}
