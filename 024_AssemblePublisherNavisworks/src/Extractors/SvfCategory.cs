/*
 * Turns Navisworks model items from an SVF-derived source file into type and instance records for
 * publishing, handling Revit, IFC-from-Revit (three variants), DWG and AVEVA layouts. The
 * constructor or the first call to GetObjectCount or Objects fills the source file's per-category
 * item cache and count, keyed by the category name; for Revit and the IFC v2 and v3 layouts this
 * comes from GetInstances. Objects then walks that cache, building each item's type record through
 * CreateElvirenType before yielding the instance record from CreateElvirenInstance. Both kinds of
 * record get their parameters from the property factory, filtered by category. Instance ids, type
 * ids and geometry ids come from the two id generators passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Matrix3D = System.Windows.Media.Media3D.Matrix3D;
using Vector3D = System.Windows.Media.Media3D.Vector3D;

namespace Assemble.Publisher.Navisworks.Extractors
{
    /// <summary>
    /// One category of items from a single SVF source file; its counts and instance lists live in
    /// the source file's dictionaries, not in this object.
    /// </summary>
    internal class SvfCategory : NavisworksCategory
    {
        /// <summary>
        /// Private copy of the items handed to the constructor; GetInstances walks down from these
        /// to find the instance nodes.
        /// </summary>
        private readonly List<ModelItem> _categoryModelItems;

        /// <summary>
        /// Holds the format flags, the skip settings and the per-category caches that
        /// GetObjectCount and Objects share.
        /// </summary>
        private readonly SvfSourceFile _sourceFile;

        /// <summary>
        /// Hands out and reserves both type ids and instance ids, so the two kinds of id come from
        /// one pool.
        /// </summary>
        private readonly IdGenerator _instanceIdGenerator;

        /// <summary>
        /// Gives every instance with geometry its own geometry id.
        /// </summary>
        private readonly IdGenerator _geometryIdGenerator;

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Passed to GetAllProperties for instance properties; type properties on the Revit path
        /// use 1 instead.
        /// </summary>
        private double _propertyScale = 1.0;
        /// <summary>
        /// Maps "family:type" to a type record; supplied by the caller and written by
        /// CreateElvirenType, so any other holder of the same dictionary sees the records it adds.
        /// </summary>
        private Dictionary<string, Assemble.Dto.Contracts.Interfaces.IObject> _elvirenTypeNames;

        public SvfCategory(string name, IEnumerable<ModelItem> categoryModelItems,
            NavisworksPropertyFactory propertyFactory, SvfSourceFile sourceFile, IdGenerator instanceIdGenerator,
            IdGenerator geometryIdGenerator, double propertyScale,
            Dictionary<string, Assemble.Dto.Contracts.Interfaces.IObject> elvirenTypeNames)
        {
            Name = name;
            PropertyFactory = propertyFactory;
            _categoryModelItems = new List<ModelItem>(categoryModelItems);
            _sourceFile = sourceFile;
            _instanceIdGenerator = instanceIdGenerator;
            _geometryIdGenerator = geometryIdGenerator;
            _propertyScale = propertyScale;
            _elvirenTypeNames = elvirenTypeNames;
            // GetInstances has no branch for IFC v1, DWG or AVEVA and would return an empty list,
            // so for these formats the supplied items are cached directly as the instances. Their
            // count here holds instances only, with no type records added.
            if (sourceFile.isRevitIFCv1 || sourceFile.isDwg || sourceFile.isAveva)
            {
                _sourceFile.categoryModelItems[Name] = new List<ModelItem>(categoryModelItems);
                _sourceFile.numInstances[Name] = _sourceFile.categoryModelItems[Name].Count;
            }
        }

        /// <summary>
        /// The excludeHidden flag is not read; hidden nodes are already dropped while GetInstances
        /// walks the tree.
        /// </summary>
        public override int GetObjectCount(bool excludeHidden)
        {
            // Computed once per category name; later calls return the cached figure, even from
            // another SvfCategory that shares the source file.
            if (!_sourceFile.categoryModelItems.ContainsKey(Name))
            {
                _sourceFile.categoryModelItems[Name] = new List<ModelItem>(GetInstances());
                _sourceFile.numInstances[Name] = _sourceFile.categoryModelItems[Name].Count;
                if (_sourceFile.numInstances[Name] > 0)
                {
                    var typeIds = _sourceFile.categoryModelItems[Name].Where(i => i.SvfTypeId(_sourceFile) != null)
                        .Select(i => (long) i.SvfTypeId(_sourceFile));
                    // Adds one for each distinct type id, so the count covers instances plus type
                    // records. Example: 10 instances whose type ids are 4, 4 and 9 give 10 + 2 =
                    // 12.
                    _sourceFile.numInstances[Name] += typeIds.Distinct().Count();
                }
            }

            return _sourceFile.numInstances[Name];
        }

        /// <summary>
        /// A lazy iterator, so nothing is built until enumeration, and each enumeration starts with
        /// an empty type map. Each type is yielded before the first instance that uses it.
        /// </summary>
        public override IEnumerable<Assemble.Dto.Contracts.Interfaces.IObject> Objects
        {
            get
            {
                Dictionary<long, Assemble.Dto.Contracts.Interfaces.IObject> elvirenTypes =
                    new Dictionary<long, Assemble.Dto.Contracts.Interfaces.IObject>();
                // Fills the cache if GetObjectCount has not run yet, but leaves numInstances
                // unset.
                if (!_sourceFile.categoryModelItems.ContainsKey(Name))
                {
                    _sourceFile.categoryModelItems[Name] = new List<ModelItem>(GetInstances());
                }

                foreach (var instance in _sourceFile.categoryModelItems[Name])
                {
                    Assemble.Dto.Contracts.Interfaces.IObject elvirenType = null;
                    var typeObject = instance;
                    if (_sourceFile.isRevit)
                    {
                        // In the Revit layout the type data sits on the instance's parent node.
                        typeObject = instance.Parent;
                    }

                    long? instanceTypeId = typeObject.SvfTypeId(_sourceFile);
                    if (instanceTypeId == null && _sourceFile.isDwg)
                    {
                        // DWG items without a type id still get a type record, under an id taken
                        // from the instance generator.
                        instanceTypeId = _instanceIdGenerator.GenerateId();
                    }

                    if (instanceTypeId != null)
                    {
                        // Offsets the type id by the document id so types from different source
                        // documents are less likely to share a key. Example: type 500 in document
                        // 7 gives 507.
                        var revitTypeId = (long) instanceTypeId + SourceDocumentId;
                        // The return value is ignored here; registering only marks the id as taken
                        // in the generator that instance ids also use.
                        _instanceIdGenerator.RegisterId(revitTypeId);
                        if (!elvirenTypes.TryGetValue(revitTypeId, out elvirenType))
                        {
                            // When the id was seen earlier in this enumeration, TryGetValue has
                            // already set elvirenType to the stored record and no new type is
                            // built.
                            elvirenType = CreateElvirenType(typeObject, revitTypeId);
                            // CreateElvirenType can return a record already built under another
                            // key (drawings look up by family and type name), so it is yielded
                            // only once.
                            if (!elvirenTypes.ContainsValue(elvirenType))
                            {
                                elvirenTypes[revitTypeId] = elvirenType;
                                yield return elvirenType;
                            }
                        }
                    }


                    // Runs even when there is no type; the instance then gets TypeId 0 and no type
                    // parameter names.
                    var elvirenInstance = CreateElvirenInstance(instance, elvirenType);
                    if (elvirenInstance != null)
                    {
                        yield return elvirenInstance;
                    }

                    elvirenType = null;
                }
            }
        }

        /// <summary>
        /// Returns null for items with no SVF instance id and for items with no 3D geometry, so
        /// Objects yields neither.
        /// </summary>
        private Assemble.Dto.Contracts.Interfaces.IObject CreateElvirenInstance(ModelItem instanceObject,
            Assemble.Dto.Contracts.Interfaces.IObject elvirenType)
        {
            string svfInstanceId = instanceObject.SvfInstanceId(_sourceFile);
            if (svfInstanceId == null)
            {
                return null;
            }

            // Convert.ToInt64 throws FormatException if the SVF instance id is not numeric.
            long instanceId = Convert.ToInt64(svfInstanceId);
            //make sure id is unique
            if (!_instanceIdGenerator.RegisterId(instanceId))
            {
                // A non-unique id is replaced by a generated one, so UniqueId no longer equals the
                // SVF id.
                instanceId = _instanceIdGenerator.GenerateId();
            }

            string ExternalId = string.Empty;
            if (_sourceFile.isAveva || _sourceFile.isDwg)
            {
                // AVEVA and DWG items get the hex form of the id as their identity handle, e.g.
                // 255 becomes "FF". Other formats pass an empty string.
                ExternalId = $"{instanceId:X}";
            }

            // A null type gives 0, so the cast to long below cannot fail.
            long? typeId = elvirenType?.Id ?? 0;
            var hasGeometry = false;
            long geometryHandle = 0;
            // Materialised now so the geometry list captured by the lazy mesh below is fixed when
            // the record is built.
            var geometryItems = instanceObject.GetGeometry3D().ToList();
            if (geometryItems.Any())
            {
                hasGeometry = true;
                geometryHandle = _geometryIdGenerator.GenerateId();
            }

            if (hasGeometry)
            {
                var instanceScale = Matrix3D.Identity;
                // The record's transform is only a uniform scale by Scale. The item's own
                // transform and the offsets go to the extractor instead.
                instanceScale.Scale(new Vector3D(Scale, Scale, Scale));
                // The mesh is built only when Geometry.Value is first read. If GeometryExtractor
                // is null at that point, the mesh is null.
                var elvirenInstance = new Document.NavisworksObject()
                {
                    Id = instanceId,
                    Name = instanceObject.DisplayName,
                    UniqueId = instanceId.ToString(),
                    IsType = false,
                    TypeId = (long) typeId,
                    TypeParameterNames = elvirenType?.Parameters.Select(p => p.Name) ?? new string[] { },
                    Parameters = GetInstanceProperties(instanceObject, ExternalId),
                    SourceDocumentId = SourceDocumentId,
                    GeometryId = geometryHandle,
                    GeometryTransform = instanceScale,
                    Geometry = new Lazy<Assemble.Public.Data.Geometry.Mesh>(() =>
                        GeometryExtractor?.GetGeometry(geometryItems, instanceObject.Transform.ToMatrix3D(), false,
                            OffsetX, OffsetY, OffsetZ, true))
                };
                return elvirenInstance;
            }

            return null;
        }

        /// <summary>
        /// Combines the item's transform with each ancestor's transform, leaving out ancestors
        /// whose class display name is "file" (in any case) and ancestors with no transform. Append
        /// multiplies on the right, so each ancestor is applied after the transforms gathered so
        /// far.
        /// </summary>
        private Matrix3D GetElementTransform(ModelItem modelItem)
        {
            var transform = modelItem.Transform.ToMatrix3D();
            foreach (var ancestor in modelItem.Ancestors)
            {
                if (!ancestor.ClassDisplayName.Equals("file", StringComparison.OrdinalIgnoreCase))
                {
                    if ((NativeHandle) ancestor.Transform != null)
                    {
                        transform.Append(ancestor.Transform.ToMatrix3D());
                    }
                }
            }

            return transform;
        }

        /// <summary>
        /// Returns 0 when the SVF element id is blank; Convert.ToInt32 throws on text that is not
        /// numeric or does not fit in 32 bits.
        /// </summary>
        private long GetGeometryHandle(ModelItem modelItem)
        {
            long geometryHandle = 0;
            var svfElementId = modelItem.SvfElementId(_sourceFile);
            if (!string.IsNullOrWhiteSpace(svfElementId))
            {
                geometryHandle = Convert.ToInt32(svfElementId);
            }

            return geometryHandle;
        }

        /// <summary>
        /// Property names left out when CreateElvirenType reads a single property category for IFC
        /// v2, IFC v3 and DWG types.
        /// </summary>
        private static readonly string[] ExcludeInstanceProps = new[]
        {
            "Category", "Category Id", "Family", "Type", "Id", "Type Id", "Family and Type", "Diffuse", "Ambient",
            "Emissive", "Specular", "Wallpaint", "Generic", "Common"
        };

        /// <summary>
        /// Builds an instance's parameters: all properties not excluded by category filters, then
        /// the identity properties from the factory. Entries with no name or no source group are
        /// dropped, and only the first entry for each name is kept, compared without regard to
        /// case. So a property read from the model wins over an identity property with the same
        /// name.
        /// </summary>
        public IEnumerable<Domain.Interfaces.IParameter> GetInstanceProperties(ModelItem instanceObject, string handle)
        {
            var svfInstancePropertyFilters = Svf_InstancePropertyFilters();


            var properties = PropertyFactory
                .GetAllProperties(instanceObject, svfInstancePropertyFilters.ToList(), _propertyScale).ToList();


            var branchName = GetLayerName(instanceObject);
            // DWG items with no layer name fall back to the category name as their branch.
            if (string.IsNullOrWhiteSpace(branchName) && _sourceFile.isDwg)
            {
                branchName = Name;
            }

            properties.AddRange(PropertyFactory.GetIdentityProperties(handle, branchName, SourceDocumentId,
                SourceFileName, "SVF", instanceObject.DisplayName, null));


            var filteredProps = new List<Domain.Interfaces.IParameter>();

            // The loop casts each item to EditableParameter, so any other IParameter in the list
            // throws InvalidCastException.
            foreach (Assemble.Publisher.Common.Publishing.EditableParameter parameter in properties)
            {
                //need to remove missing parameters where we have not given a name

                if (string.IsNullOrWhiteSpace(parameter.Name) ||
                    string.IsNullOrWhiteSpace(parameter.SourceParameterGroup))
                {
                    continue;
                }

                // Checks the list built so far, making the work grow with the square of the
                // property count; this is fine for typical property lists.
                if (filteredProps.Where(c => c.Name.Equals(parameter.Name, StringComparison.InvariantCultureIgnoreCase))
                    .Any()) continue;

                filteredProps.Add(parameter);
            }

            return filteredProps;
        }

        /// <summary>
        /// Categories left out of instance and Revit type properties. The sequence is built anew on
        /// each call.
        /// </summary>
        private IEnumerable<PropertyFilter> Svf_InstancePropertyFilters()
        {
            yield return PropertyFilter.ExludeCategory("Phase Created");

            yield return PropertyFilter.ExludeCategory("Element ID");

            yield return PropertyFilter.ExludeCategory("Autodesk Material");

            yield return PropertyFilter.ExludeCategory("Revit Material");

            yield return PropertyFilter.ExludeCategory("Revit Type");

            yield return PropertyFilter.ExludeCategory("Rebar Cover");
            yield return PropertyFilter.ExludeCategory("Rebar Cover - Bottom Face");
            yield return PropertyFilter.ExludeCategory("Rebar Cover - Top Face");

            yield return PropertyFilter.ExludeCategory("Top Connection");
            yield return PropertyFilter.ExludeCategory("End Connection");
            yield return PropertyFilter.ExludeCategory("Start Connection");

            yield return PropertyFilter.ExludeCategory("Level");

            yield return PropertyFilter.ExludeCategory("Material");

            yield return PropertyFilter.ExludeCategory("Type Id");

            yield return PropertyFilter.ExludeCategory("Item");

            if (_sourceFile.isRevit)
            {
                // The Element category is left out only for Revit files.
                yield return PropertyFilter.ExludeCategory("Element");
            }

            yield return PropertyFilter.ExludeCategory("Geometry");

            yield return PropertyFilter.ExludeCategory("Transform");

            yield return PropertyFilter.ExludeCategory("Material");

            yield return PropertyFilter.ExludeCategory("Entity Handle");
        }

        /// <summary>
        /// Builds a type record for typeId from properties chosen by source format, or, for DWG,
        /// may return a record already stored under the same family and type names. For IFC v1 and
        /// AVEVA no properties are read here, so such types hold only the identity, name and family
        /// entries added below.
        /// </summary>
        private Dto.Contracts.Interfaces.IObject CreateElvirenType(ModelItem instance, long typeId)
        {
            List<Domain.Interfaces.IParameter> properties = new List<Domain.Interfaces.IParameter>();
            if (_sourceFile.isRevit)
            {
                properties = PropertyFactory
                    .GetAllProperties(instance, Svf_InstancePropertyFilters().ToList(), 1).ToList();
            }
            else if (_sourceFile.isRevitIFCv2)
            {
                // IFC v2 types read the Revit Type category, minus the names in
                // ExcludeInstanceProps.
                properties = PropertyFactory.GetProperties(instance, "LcSvf_Revit Type", ExcludeInstanceProps).ToList();
            }
            else if (_sourceFile.isRevitIFCv3)
            {
                // IFC v3 nodes that carry an IFC Type category are type nodes; other nodes fall
                // back to their Element category.
                if (instance.PropertyCategories.FindCategoryByName("LcSvf_IFC Type") != null)
                {
                    properties = PropertyFactory.GetProperties(instance, "LcSvf_IFC Type", ExcludeInstanceProps)
                        .ToList();
                }
                else
                {
                    properties = PropertyFactory.GetProperties(instance, "LcSvf_Element", ExcludeInstanceProps)
                        .ToList();
                }
            }

            else if (_sourceFile.isDwg)
            {
                properties = PropertyFactory.GetProperties(instance, "LcSvf_General", ExcludeInstanceProps).ToList();
            }


            // Added after the format-specific properties, so a record always has at least these
            // two parameters.
            properties.Add(new Assemble.Publisher.Common.Publishing.EditableParameter("Source Document Id",
                SourceDocumentId, Domain.Interfaces.ParameterType.Integer));
            properties.Add(new Assemble.Publisher.Common.Publishing.EditableParameter("Unique Type Id",
                typeId.ToString(), Domain.Interfaces.ParameterType.String));

            // Default naming: the parent's name is the family and the item's name is the type. The
            // format branches below replace these.
            string familyName = instance.Parent.DisplayName;
            string typeName = instance.DisplayName;

            if (_sourceFile.isAveva)
            {
                familyName = instance.GetPropertyValueString("LcSvf_AVEVA_EntityParameters", "E3DType");
                typeName = instance.Parent.DisplayName;
            }

            if (_sourceFile.isRevitIFCv2)
            {
                familyName = instance.GetPropertyValueString("LcSvf_Element", "LcRevitData_Element:LcRevitPropertyElementFamily");
                typeName = instance.GetPropertyValueString("LcSvf_Element", "LcRevitData_Element:LcRevitPropertyElementType");
                // If only one of family and type is filled, it is copied to the other so both
                // names are set.
                if (string.IsNullOrWhiteSpace(familyName) && !string.IsNullOrWhiteSpace(typeName))
                {
                    familyName = typeName;
                }
                else if (!string.IsNullOrWhiteSpace(familyName) && string.IsNullOrWhiteSpace(typeName))
                {
                    typeName = familyName;
                }

                if (!string.IsNullOrWhiteSpace(familyName) && !string.IsNullOrWhiteSpace(typeName) &&
                    familyName.Equals(typeName))
                {
                    // A combined "family:type" value is split only when it has exactly one colon.
                    // Example: "Door:900x2100" gives family "Door" and type "900x2100".
                    var splitFamTypeName = familyName.Split(':');
                    if (splitFamTypeName.Length == 2)
                    {
                        familyName = splitFamTypeName[0];
                        typeName = splitFamTypeName[1];
                    }
                }
            }
            else if (_sourceFile.isRevitIFCv3)
            {
                if (instance.PropertyCategories.FindCategoryByName("LcSvf_IFC Type") != null)
                {
                    typeName = instance.GetPropertyValueString("LcSvf_IFC Type",
                        "lcldrevit_parameter_IFC Type_tab:lcldrevit_parameter_IfcName [Type]_PG_IFC");
                    familyName = instance.DisplayName;
                }
                else
                {
                    typeName = instance.GetPropertyValueString("LcSvf_Element",
                        "LcRevitData_Element:lcldrevit_parameter_IfcDescription_PG_IFC");
                    familyName = instance.DisplayName;
                }
            }
            else if (_sourceFile.isDwg)
            {
                //display name of item is suffixed with sheet id, so need to strip this out
                familyName = instance.Parent.DisplayName;
                // Drops the bracketed suffix together with the character just before it. Example:
                // "Block A (S1)" gives "Block A".
                if (familyName.Contains("(") && familyName.EndsWith(")"))
                {
                    var remove = familyName.LastIndexOf('(');
                    if (remove != -1)
                    {
                        // If "(" is the first character, the length is held at zero and the
                        // name becomes empty.
                        familyName = familyName.Substring(0, Math.Max(0, remove - 1));
                    }
                }


                typeName = instance.DisplayName;
                if (typeName.Contains("[") && typeName.EndsWith("]"))
                {
                    var remove = typeName.LastIndexOf('[');
                    if (remove != -1)
                    {
                        // Same trimming for a square-bracket suffix. Example: "Line [3]" gives
                        // "Line".
                        typeName = typeName.Substring(0, Math.Max(0, remove - 1));
                    }
                }


                //look up by typename
                if (_elvirenTypeNames.TryGetValue($"{familyName}:{typeName}", out Dto.Contracts.Interfaces.IObject namedType))
                {
                    return namedType;
                }
            }

            //lets make sure we dont already have a type name or family set

            if (typeName != null)
            {
                // The name match is exact and case-sensitive; an existing "Type Name" property is
                // kept as it is.
                if (properties.Where(c => c.Name.Equals("Type Name")).ToList().Count == 0)
                {
                    properties.Add(new Assemble.Publisher.Common.Publishing.EditableParameter("Type Name",
                        typeName, Domain.Interfaces.ParameterType.String));
                }
            }


            if (familyName != null)
            {
                if (properties.Where(c => c.Name.Equals("Family Name")).ToList().Count == 0)
                {
                    properties.Add(new Assemble.Publisher.Common.Publishing.EditableParameter("Family Name",
                        familyName, Domain.Interfaces.ParameterType.String));
                }
            }

            // The record's own id and its type id are both typeId.
            var elvirenType = new Document.NavisworksObject()
            {
                Id = typeId,
                Name = typeName,
                UniqueId = typeId.ToString(),
                IsType = true,
                TypeId = typeId,
                Parameters = properties
            };

            // Registered for every format, replacing any record stored under the same key. Only
            // the DWG branch reads this map back.
            _elvirenTypeNames[$"{familyName}:{typeName}"] = elvirenType;

            return elvirenType;
        }

        /// <summary>
        /// Finds the instance nodes under this category's items. Only the Revit, IFC v2 and IFC v3
        /// layouts are handled; any other format gets an empty list. Hidden children are skipped.
        /// When SkipDetailItems is set, any node that matches the ignore strings is skipped along
        /// with everything under it.
        /// </summary>
        public List<ModelItem> GetInstances()
        {
            var instanceObjects = new List<ModelItem>();
            if (_sourceFile.isRevit)
            {
                //revit element - contains the element
                foreach (var levelType in _categoryModelItems)
                {
                    if (_sourceFile.SkipDetailItems && _sourceFile.SkipByIgnoreString(levelType.DisplayName))
                    {
                        continue;
                    }

                    // Revit layout: level node, then category node, then element node, then the
                    // element's children as instances. A category child whose scene class is
                    // LcSvfGeometry is taken as an instance itself.
                    foreach (var categoryItem in levelType.Children.Where(c => !c.IsHidden))
                    {
                        var className =
                            categoryItem.GetPropertyValueString("LcOaNode", "LcOaSceneBaseClassName");
                        if (!string.IsNullOrWhiteSpace(className) && className.Equals("LcSvfGeometry"))
                        {
                            instanceObjects.Add(categoryItem);
                        }
                        else
                        {
                            if (_sourceFile.SkipDetailItems && _sourceFile.SkipByIgnoreString(categoryItem.DisplayName))
                            {
                                continue;
                            }

                            foreach (var element in categoryItem.Children.Where(c => !c.IsHidden))
                            {
                                if (_sourceFile.SkipDetailItems &&
                                    _sourceFile.SkipByIgnoreString(element.DisplayName))
                                {
                                    continue;
                                }

                                foreach (var elementChild in element.Children.Where(c => !c.IsHidden))
                                {
                                    if (_sourceFile.SkipDetailItems &&
                                        _sourceFile.SkipByIgnoreString(elementChild.DisplayName))
                                    {
                                        continue;
                                    }

                                    instanceObjects.Add(elementChild);
                                }
                            }
                        }
                    }
                }
            }
            else if (_sourceFile.isRevitIFCv2)
            {
                foreach (var element in _categoryModelItems)
                {
                    if (_sourceFile.SkipDetailItems && _sourceFile.SkipByIgnoreString(element.DisplayName))
                    {
                        continue;
                    }

                    // IFC v2 items are the instances themselves.
                    instanceObjects.Add(element);
                }
            }
            else if (_sourceFile.isRevitIFCv3)
            {
                foreach (var topNode in _categoryModelItems)
                {
                    if (_sourceFile.SkipDetailItems && _sourceFile.SkipByIgnoreString(topNode.DisplayName))
                    {
                        continue;
                    }

                    // IFC v3 instances are found by walking the tree below each top node.
                    instanceObjects.AddRange(GetCompositeObjectsOrGeometry(topNode));
                }
            }


            return instanceObjects;
        }

        /// <summary>
        /// Walks down from modelItem until it reaches geometry or composite nodes. If the node
        /// holding them has no IFC Type category, that holder is the instance. If it has one, each
        /// geometry child is an instance. Nodes with neither keep the descent going, recursing at
        /// every second level.
        /// </summary>
        public List<ModelItem> GetCompositeObjectsOrGeometry(ModelItem modelItem)
        {
            var instanceObjects = new List<ModelItem>();
            //ifc node -> ifc type or object which may have geometry nodes as child (internally ifc type instance geometry may be stored top level part of parent)
            foreach (ModelItem child in modelItem.Children.Where(c => !c.IsHidden))
            {
                if (_sourceFile.SkipDetailItems && _sourceFile.SkipByIgnoreString(child.DisplayName))
                {
                    continue;
                }

                var isIfcType = modelItem.PropertyCategories.FindCategoryByName("LcSvf_IFC Type") != null;

                //category properties if ifc type is a property ifc type so nodes might just be geometry or composite geometry + meta
                if (child.IsComposite || child.HasGeometry)
                {
                    // The parent is added once and the rest of its children are skipped.
                    if (!isIfcType)
                    {
                        instanceObjects.Add(modelItem);
                        break;
                    }

                    instanceObjects.Add(child);
                }
                else
                {
                    foreach (ModelItem element in child.Children.Where(c => !c.IsHidden))
                    {
                        if (_sourceFile.SkipDetailItems && _sourceFile.SkipByIgnoreString(element.DisplayName))
                        {
                            continue;
                        }

                        isIfcType = child.PropertyCategories.FindCategoryByName("LcSvf_IFC Type") != null;

                        if (element.IsComposite || element.HasGeometry)
                        {
                            if (!isIfcType) //its not a type
                            {
                                //instance object is the parent
                                instanceObjects.Add(child);
                                // Leaves only this inner loop; the outer loop goes on with the
                                // next child of modelItem.
                                break;
                            }

                            {
                                instanceObjects.Add(element);
                            }
                        }
                        else //keep going down
                        {
                            // Recursing on the grandchild checks its children as candidates in
                            // turn, so any depth is reached.
                            var childInstanceObjects = GetCompositeObjectsOrGeometry(element);
                            instanceObjects.AddRange(childInstanceObjects);
                        }
                    }
                }
            }

            return instanceObjects;
        }


        /// <summary>
        /// Reads the category's "Id" property as an integer, or returns 0 when the category, its
        /// properties or the property is missing.
        /// </summary>
        public static int GetId(PropertyCategory propertyCategory)
        {
            var id = propertyCategory?.Properties?.FindPropertyByDisplayName("Id");
            if ((NativeHandle) id != null)
            {
                return id.Value.ToInt32();
            }

            return 0;
        }
    }
}
