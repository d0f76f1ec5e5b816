/*
 * Converts the model items of one IFC-derived category into type and instance objects. Objects
 * maps each item to its IFC product through IfcNames, yields a type the first time a type name
 * appears, then yields an instance for any item with 3D geometry. Instance ids are kept per
 * product, so several geometry items of one product share an id and, when consecutive, a parameter
 * list. Ids come from the shared object and geometry id generators. The id dictionary and the
 * parameter cache persist across enumerations of Objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using Assemble.Domain.Interfaces;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Geometry;
using Assemble.Publisher.Common.Publishing;
using Assemble.Publisher.Navisworks.Document;
using Autodesk.Navisworks.Api;
using Vector3D = System.Windows.Media.Media3D.Vector3D;
using NLog;

namespace Assemble.Publisher.Navisworks.Extractors
{
    internal class IfcCategory : NavisworksCategory
    {
        private readonly IEnumerable<ModelItem> _categoryModelItems;
        private readonly IfcNames _nameMapper;
        private readonly IdGenerator _objectIdGenerator;
        private readonly IdGenerator _geometryIdGenerator;
        /// <summary>
        /// Filled on a product's first sighting and never cleared, so later items and later
        /// enumerations of Objects reuse the same id.
        /// </summary>
        private Dictionary<ModelItem, long> _instanceDictionary = new Dictionary<ModelItem, long>();
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static List<string> ExcludeInstanceProps = new List<string>()
        {
            "hidden",
            "internal type",
            "material",
            "required",
            "Type"
        };

        /// <summary>
        /// Parameters built for the last product handled, paired with that product, for the next
        /// CreateAssembleInstance call.
        /// </summary>
        private IEnumerable<IParameter> _instanceParameters;
        private ModelItem _instanceParametersProduct;
        private bool _is12D;

        public IfcCategory(string name, IEnumerable<ModelItem> categoryModelItems, IfcNames nameMapper,
            NavisworksPropertyFactory propertyFactory, IdGenerator objectIdGenerator, IdGenerator geometryIdGenerator, bool is12D)
        {
            _categoryModelItems = categoryModelItems;
            _nameMapper = nameMapper;
            _objectIdGenerator = objectIdGenerator;
            _geometryIdGenerator = geometryIdGenerator;
            Name = name;
            PropertyFactory = propertyFactory;
            _is12D = is12D;
        }

        public override int GetObjectCount(bool excludeHidden)
        {
            return _categoryModelItems.Count();
        }

        public override IEnumerable<IObject> Objects
        {
            get
            {
                var assembleTypes = new Dictionary<string, IObject>();
                foreach (var modelItem in _categoryModelItems)
                {
                    IObject assembleType = null;
                    var ifcProduct = _nameMapper.GetIfcProductItem(modelItem);
                    var typeName = _nameMapper.GetTypeName(ifcProduct, _is12D);
                    if (typeName !=null)
                    {
                        // The candidate id is the number of types seen so far plus one plus
                        // SourceDocumentId. For example, the first type of document 1000 gets 1001
                        // and the second gets 1002. It is computed for every item but used only
                        // for a new name.
                        var typeId = assembleTypes.Count() + 1 + SourceDocumentId;
                        if (assembleTypes.TryGetValue(typeName, out assembleType) == false)
                        {
                            var familyName = _nameMapper.GetFamilyName(ifcProduct, _is12D);

                            assembleType = CreateType( typeName, typeId, SourceDocumentId, familyName);
                            assembleTypes.Add(typeName, assembleType);
                            // The type is yielded before its first instance, even when that item
                            // has no geometry and yields no instance.
                            yield return assembleType;
                        }
                    }

                    var assembleInstance = CreateAssembleInstance(modelItem, assembleType);
                    if (assembleInstance != null)
                    {
                        yield return assembleInstance;
                    }
                    assembleType = null;
                }
            }
        }

        private IEnumerable<IParameter> GetTypeProperties(string typeName)
        {
            yield break;
        }

        /// <summary>
        /// Builds a type whose Id, UniqueId and TypeId all carry typeId, which is replaced by a
        /// generated id when RegisterId returns false. Family Name and Type Name parameters are
        /// added only when familyName is not null.
        /// </summary>
        public IObject CreateType(string typeName, long typeId, long sourceDocumentId, string familyName)
        {
            if (_objectIdGenerator.RegisterId(typeId) == false)
            {
                typeId = _objectIdGenerator.GenerateId();
            }

            var list = new List<IParameter>()
            {
                new EditableParameter("Source Document Id",sourceDocumentId,Domain.Interfaces.ParameterType.HostDocument),
                new EditableParameter("Unique Type Id",typeId.ToString(),Domain.Interfaces.ParameterType.MetaData)
            };

            if (familyName!=null)
            {
                list.Add(new EditableParameter("Family Name", familyName, Domain.Interfaces.ParameterType.MetaData));
                list.Add(new EditableParameter("Type Name", typeName, Domain.Interfaces.ParameterType.MetaData));
            }

            var assembleType = new NavisworksObject()
            {
                Id = typeId, Name = typeName, UniqueId = typeId.ToString(), IsType = true, TypeId = typeId,
                Parameters = list
            };
            return assembleType;
        }

        /// <summary>
        /// Returns null when the item has no 3D geometry, so Objects yields nothing for it.
        /// Otherwise it settles the instance id, name, geometry id, transform and parameters, and
        /// defers mesh extraction.
        /// </summary>
        private IObject CreateAssembleInstance(ModelItem instance, IObject assembleType = null)
        {
            var geometryItems = instance.GetGeometry3D().ToList();
            if (geometryItems.Any())
            {
                var ifcProduct = _nameMapper.GetIfcProductItem(instance);
                bool requireProps = true;

                long instanceId;
                // A product already in the dictionary keeps its id, and only a first sighting
                // forces parameters to be built.
                if (_instanceDictionary.TryGetValue(ifcProduct, out instanceId))
                {
                    requireProps = false;
                }
                else
                {
                    var globalId = PropertyFactory.GetPropertyString(ifcProduct, "IFC", "GLOBALID");
                    
                    if (!string.IsNullOrWhiteSpace(globalId))
                    {
                        // A non-blank IFC GLOBALID gives a stable id through its hash. If
                        // RegisterId returns false for it, or there is no GLOBALID, a generated id
                        // is used instead, and the result is stored for the product either way.
                        instanceId = Math.Abs(GetDeterministicHashCode(globalId));
                        if (_objectIdGenerator.RegisterId(instanceId) == false)
                        {
                            instanceId = _objectIdGenerator.GenerateId();
                        }
                    }
                    else
                    {
                        instanceId = _objectIdGenerator.GenerateId();
                    }
                    _instanceDictionary.Add(ifcProduct, instanceId);
                }

                // The instance id in uppercase hexadecimal, e.g. 255 gives FF.
                var uniqueId = $"{instanceId:X}";
                var instanceName = _nameMapper.GetInstanceName(ifcProduct);

                long geometryId;
                // A display name such as #1234 gives geometry id 1234. A name starting with # but
                // not followed by a whole number, or any other name, gets a generated id.
                if (instance.DisplayName.StartsWith("#"))
                {
                    if (long.TryParse(instance.DisplayName.Remove(0, 1), out geometryId) == false)
                    {
                        geometryId = _geometryIdGenerator.GenerateId();
                    }
                }
                else
                {
                    geometryId = _geometryIdGenerator.GenerateId();
                }

                var transform = Matrix3D.Identity;
                // Passed to the geometry extractor to record whether OffsetX, OffsetY and OffsetZ
                // were subtracted from the transform.
                bool offsetsApplied = false;

                // An active geometry transform is used as is, with offsets subtracted from its
                // translation only when it is not the identity. ModelTransform is not appended on
                // this path.
                if (instance.Geometry != null && instance.Geometry.ActiveTransform != null)
                {
                    transform = instance.Geometry.ActiveTransform.ToMatrix3D();
                    if (!transform.IsIdentity)
                    {
                        offsetsApplied = true;
                        transform.OffsetX -= OffsetX;
                        transform.OffsetY -= OffsetY;
                        transform.OffsetZ -= OffsetZ;
                    }
                }
                else
                {
                    // Otherwise the item's own transform is combined with that of every ancestor
                    // not classed as file, appended in the order Ancestors returns them. Offsets
                    // are then removed, and ModelTransform is appended last.
                    Matrix3D parentTransformation = instance.Transform.ToMatrix3D();
                    foreach (var ancestor in instance.Ancestors.Where(a=>!a.ClassDisplayName.Equals("file",System.StringComparison.OrdinalIgnoreCase)))
                    {
                        var ancestorTransformation = ancestor.Transform.ToMatrix3D();
                        parentTransformation.Append(ancestorTransformation);
                    }

                    transform.Append(parentTransformation);

                    if (!transform.IsIdentity)
                    {
                        offsetsApplied = true;
                        transform.OffsetX -= OffsetX;
                        transform.OffsetY -= OffsetY;
                        transform.OffsetZ -= OffsetZ;
                    }

                    transform.Append(ModelTransform);
                }

                // A repeated product reuses the parameters cached from the previous call when that
                // call was for the same product.
                var instanceParameters = _instanceParameters;
                if (requireProps || !Equals(_instanceParametersProduct, ifcProduct))
                {
                    instanceParameters = GetInstanceProperties(ifcProduct, assembleType, uniqueId, instanceName);
                }

                _instanceParameters = instanceParameters;
                _instanceParametersProduct = ifcProduct;

                // Matrix3D is a struct, so trans is a copy. Scale appends a uniform scale after
                // the translation, so the offsets are scaled too: a translation of 5000 with Scale
                // 0.001 becomes 5.
                var trans = transform;
                trans.Scale(new Vector3D(Scale, Scale, Scale));

                var assembleInstance = new NavisworksObject
                {
                    NestedInstances = true,
                    Id = instanceId,
                    UniqueId = uniqueId,
                    Name = instanceName,
                    IsType = false,
                    TypeId = (assembleType == null) ? 0 : assembleType.Id,
                    TypeParameterNames = (assembleType == null) ? new string[] { } : assembleType.Parameters.Select(p => p.Name),
                    Parameters = instanceParameters,
                    SourceDocumentId = SourceDocumentId,
                    GeometryId = geometryId,
                    GeometryTransform = trans,
                    Geometry = new Lazy<Mesh>(() => GeometryExtractor?.GetGeometry(geometryItems,instance.Transform.ToMatrix3D(),offsetsApplied,OffsetX,OffsetY, OffsetZ)),
                };

                return assembleInstance;
            }
            return null;
        }

        /// <summary>
        /// Collects properties in order from the product, its first child, each ancestor whose
        /// class display name is exactly IFCELEMENTASSEMBLY or IfcBuildingElementProxy, and the
        /// identity properties. Entries with a blank name or blank source group are dropped. Names
        /// are compared case-insensitively and the first wins, so a product property beats a
        /// same-named child or group one.
        /// </summary>
        private IEnumerable<IParameter> GetInstanceProperties(ModelItem instance, IObject assembleType,string handle,string instanceName)
        {
            var allParams = PropertyFactory.GetAllProperties(instance, InstancePropertyFilters().ToList()).ToList();

            if (instance.Children.First != null)
            {
                var childProps = PropertyFactory.GetAllProperties(instance.Children.First, InstancePropertyFilters().ToList()).ToList();
                allParams.AddRange(childProps);
            }

            var ifcGroups = instance.Ancestors.Where(c =>
                c.ClassDisplayName.Equals("IFCELEMENTASSEMBLY") ||
                c.ClassDisplayName.Equals("IfcBuildingElementProxy"));

            foreach (var ifcGroup in ifcGroups)
            {
                var groupProps = PropertyFactory.GetAllProperties(ifcGroup, InstancePropertyFilters().ToList()).ToList();
                allParams.AddRange(groupProps);
            }

            var layerName = GetLayerName(instance);
            allParams.AddRange(PropertyFactory.GetIdentityProperties(handle, layerName, SourceDocumentId, SourceFileName,"IFC",instanceName,assembleType));

            var instanceParameters = new List<IParameter>();
            // Each collected parameter must be an EditableParameter; any other type raises
            // InvalidCastException at this cast.
            foreach (EditableParameter parameter in allParams)
            {
                if (string.IsNullOrWhiteSpace(parameter.Name)) continue;
                if (string.IsNullOrWhiteSpace(parameter.SourceParameterGroup)) continue;

                if (instanceParameters.Where(c => c.Name.Equals(parameter.Name, StringComparison.InvariantCultureIgnoreCase)).Any()) continue;

                instanceParameters.Add(parameter);
            }

            return instanceParameters;
        }

        private long GetInstanceId(ModelItem instance)
        {
            long instanceId;
            if (!_instanceDictionary.TryGetValue(instance, out instanceId))
            {
                instanceId = _objectIdGenerator.GenerateId();
                _instanceDictionary.Add(instance, instanceId);
            }
            return instanceId;
        }

        /// <summary>
        /// Six category filters applied to every GetAllProperties call here. Each call enumerates a
        /// fresh sequence and copies it to a list.
        /// </summary>
        private static IEnumerable<PropertyFilter> InstancePropertyFilters()
        {
            yield return PropertyFilter.ExludeCategory("Geometry");
            yield return PropertyFilter.ExludeCategory("Transform");
            yield return PropertyFilter.ExludeCategory("DrawingTransform");
            yield return PropertyFilter.ExludeCategory("Material");
            yield return PropertyFilter.ExludeCategory("Item");
            yield return PropertyFilter.ExludeCategory("Entity Handle");
        }
    }
}
