/*
 * Turns the model items of one AutoCAD category into exported objects. The Objects iterator may
 * first yield a type object, which the NullTypesManager creates once per type name, and then the
 * item's instance. CreateAssembleInstance chooses where the geometry comes from based on the
 * item's class: a block insert, a layer or group, or anything else. Unless element transforms are
 * ignored, it composes the ancestors' transforms, then applies the model transform, subtracts the
 * offsets and scales. Meshes are built lazily, and ids come from AutoCAD stable ids or entity
 * handles when the id generator registers them, otherwise from new ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Domain.Interfaces;
using Assemble.Publisher.Navisworks.Document;
using Assemble.Public.Data.Geometry;
using Autodesk.Navisworks.Api;
using NLog;
using IObject = Assemble.Dto.Contracts.Interfaces.IObject;
using Application = Autodesk.Navisworks.Api.Application;
using Document = Autodesk.Navisworks.Api.Document;

namespace Assemble.Publisher.Navisworks.Extractors
{
    internal class AutoCadCategory : NavisworksCategory
    {
        /// <summary>
        /// Enumerated once by GetObjectCount and again by Objects, so the sequence must be
        /// repeatable.
        /// </summary>
        private readonly IEnumerable<ModelItem> _categoryModelItems;
        private readonly AutocadNames _nameMapper;
        /// <summary>
        /// Object ids and geometry ids come from separate generators. The object generator also
        /// registers ids read from the drawing, so a handle that collides with a registered id
        /// falls back to a newly generated one.
        /// </summary>
        private readonly IdGenerator _objectIdGenerator;
        private readonly IdGenerator _geometryIdGenerator;
        private readonly NullTypesManager _nullTypeManager;
        private readonly bool _forceOffset;

        /// <summary>
        /// When true, the instance transform stays identity, no ancestor matrices are appended, and
        /// the flag is passed on to the geometry extractor.
        /// </summary>
        private readonly bool _ignoreElementTransform;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public AutoCadCategory(
            string name,
            IEnumerable<ModelItem> categoryModelItems,
            AutocadNames nameMapper,
            NavisworksPropertyFactory propertyFactory,
            IdGenerator objectIdGenerator,
            IdGenerator geometryIdGenerator,
            NullTypesManager nullTypeManager,
            bool forceOffset,
            bool ignoreElementTransform)
        {
            _categoryModelItems = categoryModelItems;
            _nameMapper = nameMapper;
            _objectIdGenerator = objectIdGenerator;
            _geometryIdGenerator = geometryIdGenerator;
            _nullTypeManager = nullTypeManager;
            _forceOffset = forceOffset;
            _ignoreElementTransform = ignoreElementTransform;
            Name = name;
            PropertyFactory = propertyFactory;
        }

        /// <summary>
        /// Counts every item in the category, including items that later produce no instance
        /// because they have no geometry. Type objects yielded by Objects are not counted.
        /// </summary>
        public override int GetObjectCount(bool excludeHidden)
        {
            return _categoryModelItems.Count();
        }

        /// <summary>
        /// Lazy. Each item's instance, and any new type it needs, is built only as the consumer
        /// advances.
        /// </summary>
        public override IEnumerable<IObject> Objects
        {
            get
            {
                foreach (var modelItem in _categoryModelItems)
                {
                    IObject assembleType = null;
                    var typeName = _nameMapper.GetTypeName(modelItem);
                    // A type is yielded only the first time its name is seen by the shared
                    // manager, and always before the instance that references it. Later items with
                    // the same name reuse the stored type through TryGetType. A null type name
                    // leaves assembleType null, and the instance then gets TypeId 0.
                    if (typeName != null && !_nullTypeManager.TryGetType(typeName, out assembleType))
                    {
                        assembleType = _nullTypeManager.CreateType(typeName, SourceDocumentId, GetTypeProperties(typeName), _objectIdGenerator);
                        yield return assembleType;
                    }
                    var instance = CreateAssembleInstance(modelItem, assembleType);
                    if (instance != null)
                        yield return instance;
                    assembleType = null;
                  }
            }
        }

        /// <summary>
        /// Yields nothing, so every created type has an empty parameter list.
        /// </summary>
        private IEnumerable<IParameter> GetTypeProperties(string typeName)
        {
            yield break;
        }

        /// <summary>
        /// Returns null when the chosen branch finds no geometry, and Objects then skips the item.
        /// </summary>
        private IObject CreateAssembleInstance(ModelItem instance, IObject assembleType = null)
        {
            var instanceId = GetInstanceId(instance);
            // The handle is the id in uppercase hex; for example, an id of 675 becomes "2A3".
            var instanceHandle = instanceId.ToString("X");

            var instanceName = _nameMapper.GetInstanceName(instance);


            var instanceTransform = System.Windows.Media.Media3D.Matrix3D.Identity;
            if (!_ignoreElementTransform)
            {
                instanceTransform = instance.Transform.ToMatrix3D();
            }

            // this is separate as in paper space definitions the ids of blocks collide with drawings
            // effectively you cannot use the representation object ids from blocks
            var geomId = _geometryIdGenerator.GenerateId();

            IModelItemFilter filter = null;
            bool shouldUseInstance = false;
            IEnumerable<ModelItem> geometryItems = null;
            // The name is lowercased here and also compared ignoring case in each guard, so
            // "Insert" and "INSERT" both reach the first case.
            switch (instance.ClassDisplayName.ToLowerInvariant())
            {
                case string className when className.Equals("insert", StringComparison.OrdinalIgnoreCase):
                {
                    // For an insert, the geometry is taken from the block under its first child.
                    // An insert with no children, or whose block has no 3D geometry, yields no
                    // instance.
                    if (instance.Children.First != null)
                    {
                        geometryItems = instance.Children.First.GetGeometry3DFromBlock().ToList();
                        if (geometryItems.Any())
                        {
                            // Only ancestors that are inserts contribute here, appended in the
                            // order Ancestors returns them. With IgnoreElementTransform set, the
                            // loop still runs but changes nothing.
                            foreach (var ancestor in instance.Ancestors.Where(x =>
                                         x.ClassDisplayName.Equals("insert",
                                             System.StringComparison.OrdinalIgnoreCase)))
                            {
                                var ancestorMatrix = ancestor.Transform.ToMatrix3D();

                                if (!_ignoreElementTransform)
                                {
                                    instanceTransform.Append(ancestorMatrix);
                                }

                            }

                            var instanceTransformMatrix = instance.Transform.ToMatrix3D();
                            // The surface/solid class filter is applied only when the insert's own
                            // transform is identity. Otherwise every geometry item of the block is
                            // passed to the extractor.
                            if (instanceTransformMatrix.IsIdentity)
                            {
                                filter = new AutoCadGeometryFilter(instance);
                            }

                            shouldUseInstance = true;

                            // Replaces the generated geometry id with the block child's
                            // InstanceHashCode; the generated id is still consumed from the
                            // generator.
                            geomId = instance.Children.First.InstanceHashCode;
                        }
                    }

                    break;
                }
                // Layers and groups use only their direct geometry children, and ancestors other
                // than partition nodes contribute their transforms.
                case string className when className.Equals("layer", StringComparison.OrdinalIgnoreCase) ||
                                   className.Equals("group", StringComparison.OrdinalIgnoreCase):
                {
                    geometryItems = instance.GetAutoCadGeometry3DChildrenOnly().ToList();

                    if (geometryItems.Any())
                    {
                        foreach (var ancestor in instance.Ancestors.Where(x => !x.ClassName.Equals("LcOaPartition")))
                        {
                            var ancestorMatrix = ancestor.Transform.ToMatrix3D();

                            if (!_ignoreElementTransform)
                            {
                                instanceTransform.Append(ancestorMatrix);
                            }
                        }

                        shouldUseInstance = true;
                        filter = new ChildOnlyFilter(instance, true);
                    }

                    break;
                }
                // Any other class uses its own 3D geometry and the transforms of all non-partition
                // ancestors.
                default:
                {
                    geometryItems = instance.GetGeometry3D().ToList();

                    if (geometryItems.Any())
                    {
                        foreach (var ancestor in instance.Ancestors.Where(x => !x.ClassName.Equals("LcOaPartition")))
                        {
                            var ancestorMatrix = ancestor.Transform.ToMatrix3D();

                            if (!_ignoreElementTransform)
                            {
                                instanceTransform.Append(ancestorMatrix);
                            }
                        }

                        shouldUseInstance = true;
                    }

                    break;
                }
            }

            if (shouldUseInstance)
            {
                var instanceUniqueId = GetUniqueId(instance);

                // The order is element/ancestor transforms, then the model transform, then the
                // offset subtracted from the translation, then the scale. For example, a
                // translation X of 100 with OffsetX 40 becomes 60 and, with Scale 2, ends at 120,
                // because Matrix3D.Scale appends the scale after the translation.
                instanceTransform.Append(ModelTransform);
                instanceTransform.OffsetX -= OffsetX;
                instanceTransform.OffsetY -= OffsetY;
                instanceTransform.OffsetZ -= OffsetZ;

                // Matrix3D is a struct, so this is a copy and scaling it leaves instanceTransform
                // unchanged.
                var scaleMatrix = instanceTransform;
                scaleMatrix.Scale(new System.Windows.Media.Media3D.Vector3D(Scale, Scale, Scale));

                // UniqueId falls back to the decimal id when no unique id is found. The mesh is
                // extracted with scale 1 because scaling already lives in GeometryTransform, and
                // it is null when no GeometryExtractor is set.
                var assembleInstance = new NavisworksObject
                {
                    Id = instanceId,
                    UniqueId = string.IsNullOrWhiteSpace(instanceUniqueId) ? instanceId.ToString() : instanceUniqueId,
                    Name = instanceName,
                    IsType = false,
                    TypeId = assembleType?.Id ?? 0,
                    TypeParameterNames = assembleType?.Parameters.Select(p => p.Name) ?? new string[0],
                    Parameters = GetInstanceProperties(instance, assembleType, instanceHandle, instanceName),
                    SourceDocumentId = SourceDocumentId,
                    GeometryId = geomId,
                    GeometryTransform = scaleMatrix,
                    Geometry = new Lazy<Mesh>(() =>
                        GeometryExtractor?.GetGeometry(
                            geometryItems,
                            instance.Transform.ToMatrix3D(),
                            true,
                            OffsetX,
                            OffsetY,
                            OffsetZ,
                            _ignoreElementTransform,
                            1f, filter
                        ))
                };

                return assembleInstance;
            }

            return null;
        }

        private IEnumerable<IParameter> GetInstanceProperties(ModelItem instance, IObject assembleType, string handle, string instanceName)
        {
            // Geometry, transform, material, item and entity-handle categories are filtered out
            // before the identity properties are appended.
            var parameters = PropertyFactory.GetAllProperties(instance, InstancePropertyFilters().ToList()).ToList();
            var layerName = GetLayerName(instance);
            // The first item property named "Handle" is removed so that the identity properties
            // supply the hex handle instead.
            if (handle != null && handle != string.Empty)
            {
                var replace = parameters.FirstOrDefault(x => x.Name.Equals("Handle"));
                if (replace != null)
                    parameters.Remove(replace);
            }
            parameters.AddRange(PropertyFactory.GetIdentityProperties(handle, layerName, SourceDocumentId, SourceFileName, "AutoCAD", instanceName, assembleType));
            return parameters;
        }

        // try to find the stable id from autocad, otherwise generate a new id
        private long GetInstanceId(ModelItem instance)
        {
            // Zero means no id has been found yet; each fallback below runs only while it stays
            // zero.
            long entityHandle = 0;
            // The preferred source is the stable id in the DWG entity attribute category.
            PropertyCategory propertyCollection = instance.PropertyCategories.FindCategoryByName("LcOpDwgEntityAttrib");
            if (propertyCollection != null && propertyCollection.HasInt64StableId)
            {
                entityHandle = propertyCollection.GetInt64StableId();
                // RegisterId returning false means the id is already taken, so a fresh id replaces
                // it.
                if (!_objectIdGenerator.RegisterId(entityHandle))
                    entityHandle = _objectIdGenerator.GenerateId();
            }

            if (entityHandle == 0)
            {
                // The second source is the entity handle property, whose value text carries a
                // 14-character "DisplayString:" prefix before a hex number. For example,
                // "DisplayString:2A3" becomes 675. Convert.ToInt64 throws if the remainder is not
                // valid hex.
                propertyCollection = instance.PropertyCategories.FindCategoryByName("Entity Handle");
                if (propertyCollection != null)
                {
                    var handleProperty = propertyCollection.Properties.FirstOrDefault(x => x.Name.Equals("LcOaNat64AttributeValue"));

                    if (handleProperty != null)
                    {
                        var handle = handleProperty.Value.ToString();
                        if (handle.StartsWith("DisplayString:"))
                        {
                            entityHandle = Convert.ToInt64(handle.Substring(14), 16);

                            if (!_objectIdGenerator.RegisterId(entityHandle))
                                entityHandle = _objectIdGenerator.GenerateId();
                        }
                    }
                }
            }

            // The last resort is a generated id, so the result is never zero unless the generator
            // returns zero.
            if (entityHandle == 0)
                entityHandle = _objectIdGenerator.GenerateId();

            return entityHandle;
        }

        /// <summary>
        /// Excluding "Entity Handle" keeps the raw handle out of the parameters, because the handle
        /// is added through GetIdentityProperties.
        /// </summary>
        private static IEnumerable<PropertyFilter> InstancePropertyFilters()
        {
            yield return PropertyFilter.ExludeCategory("Geometry");
            yield return PropertyFilter.ExludeCategory("Transform");
            yield return PropertyFilter.ExludeCategory("DrawingTransform");
            yield return PropertyFilter.ExludeCategory("Autodesk Material");
            yield return PropertyFilter.ExludeCategory("Material");
            yield return PropertyFilter.ExludeCategory("Item");
            yield return PropertyFilter.ExludeCategory("Entity Handle");
        }
    }
}
