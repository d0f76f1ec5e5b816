/*
 * Turns the Navisworks model items of one category from an SVF-derived file (Revit, two IFC
 * layouts, or DWG) into type and instance objects for publishing. Instance items are found once
 * and cached per category name in the source file's categoryModelItems and numInstances, which
 * GetObjectCount and Objects both read; GetInstances walks the hierarchy chosen by the file kind,
 * while DWG items are taken as they are in the constructor. Objects lazily yields each instance's
 * type the first time its id is seen, then the instance with its parameters and deferred mesh.
 * Type and instance ids come from one generator and geometry ids from another. Type objects are
 * also cached by a "family:type" name key in a dictionary passed in, which DWG uses to merge
 * types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using Assemble.Domain.Interfaces;
using Assemble.Publisher.Common.Extractors;
using Assemble.Public.Data.Geometry;
using Autodesk.Navisworks.Api;
using NLog;
using Assemble.Wcf.Contracts.Interfaces;
using Assemble.Publisher.Common.Publishing;
using Assemble.Publisher.Navisworks.Document;

namespace Assemble.Publisher.Navisworks.Extractors
{
    internal class SvfCategory : NavisworksCategory
    {
        /// <summary>
        /// Private copy of the category's top-level items; GetInstances walks down from these to
        /// find the actual instances.
        /// </summary>
        private readonly List<ModelItem> _categoryModelItems;
        /// <summary>
        /// Shared per-file state: file-kind flags, skip rules and the per-category instance caches
        /// keyed by Name.
        /// </summary>
        private SvfSourceFile _sourceFile;
        /// <summary>
        /// Used for both type ids and instance ids, so the two kinds of object draw from one id
        /// space and cannot collide.
        /// </summary>
        private readonly IdGenerator _instanceIdGenerator;
        private readonly IdGenerator _geometryIdGenerator;
        /// <summary>
        /// Type objects keyed by "familyName:typeName". Every created type is stored here, but only
        /// the DWG branch of CreateAssembleType looks entries up to reuse them.
        /// </summary>
        private Dictionary<string, IObject> _assembleTypeNames;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Property names left out when DWG and IFC type parameters are read from a single property
        /// category.
        /// </summary>
        private static readonly string[] ExcludeInstanceProps = new[]
        {
            "Category", "Category Id", "Family", "Type", "Id", "Type Id", "Family and Type", "Diffuse", "Ambient",
            "Emissive",
            "Specular", "Wallpaint", "Generic", "Common"
        };

        /// <summary>
        /// For DWG the given items are themselves the instances, so the cache and count are filled
        /// here and GetInstances (which has no DWG branch) is never reached through GetObjectCount
        /// or Objects. The DWG count is just the item count, with no types added.
        /// </summary>
        public SvfCategory(
            string name,
            IEnumerable<ModelItem> categoryModelItems,
            NavisworksPropertyFactory propertyFactory,
            SvfSourceFile sourceFile,
            IdGenerator instanceIdGenerator,
            IdGenerator geometryIdGenerator,
            Dictionary<string, IObject> assembleTypeNames)
        {
            Name = name;
            PropertyFactory = propertyFactory;
            _categoryModelItems = new List<ModelItem>(categoryModelItems);
            _sourceFile = sourceFile;
            _instanceIdGenerator = instanceIdGenerator;
            _geometryIdGenerator = geometryIdGenerator;
            _assembleTypeNames = assembleTypeNames;
            if (sourceFile.isDwg)
            {
                _sourceFile.categoryModelItems[Name] = new List<ModelItem>(categoryModelItems);
                _sourceFile.numInstances[Name] = _sourceFile.categoryModelItems[Name].Count;
            }
        }

        /// <summary>
        /// Fills the category cache on first call and then returns the stored count, so later calls
        /// are cheap and agree with what Objects will enumerate.
        /// </summary>
        public override int GetObjectCount(bool excludeHidden)
        {
            if (!_sourceFile.categoryModelItems.ContainsKey(Name))
            {
                _sourceFile.categoryModelItems[Name] = new List<ModelItem>(GetInstances());
                _sourceFile.numInstances[Name] = _sourceFile.categoryModelItems[Name].Count;
                // The count adds one for each distinct type id among the instances, because
                // Objects yields a type object alongside instances. For example, 10 instances that
                // share 3 SVF type ids give 13.
                if (_sourceFile.numInstances[Name] > 0)
                {
                    // Deferred query; SvfTypeId is evaluated twice per item, once to filter out
                    // nulls and once to read the value.
                    IEnumerable<long> svf_types =
                        _sourceFile.categoryModelItems[Name].Where(i => i.SvfTypeId(_sourceFile) != null)
                            .Select(i => i.SvfTypeId(_sourceFile).Value);
                    _sourceFile.numInstances[Name] += svf_types.Distinct().Count();
                }
            }
            return _sourceFile.numInstances[Name];
        }

        /// <summary>
        /// Iterator, so nothing runs until enumeration, and every enumeration rebuilds types and
        /// instances from the cached items. The type dictionary below only de-duplicates within a
        /// single pass.
        /// </summary>
        public override IEnumerable<IObject> Objects
        {
            get
            {
                Dictionary<long, IObject> assembleTypes = new Dictionary<long, IObject>();
                if (!_sourceFile.categoryModelItems.ContainsKey(Name))
                {
                    _sourceFile.categoryModelItems[Name] = new List<ModelItem>(GetInstances());
                }
                foreach (ModelItem instance in _sourceFile.categoryModelItems[Name])
                {
                    IObject assembleType = null;
                    ModelItem typeModelItem = instance;
                    // In Revit files the type data sits on the instance's parent node, while the
                    // other kinds read it from the instance itself.
                    if (_sourceFile.isRevit)
                    {
                        typeModelItem = instance.Parent;
                    }
                    long? svfTypeId = typeModelItem.SvfTypeId(_sourceFile);
                    // A DWG item with no SVF type id gets a fresh id, so each such item starts as
                    // its own type; CreateAssembleType then merges types with the same names
                    // through _assembleTypeNames.
                    if (svfTypeId == null && _sourceFile.isDwg)
                    {
                        svfTypeId = _instanceIdGenerator.GenerateId();
                    }
                    if (svfTypeId != null)
                    {
                        // Offsetting by SourceDocumentId keeps type ids from different documents
                        // apart; for example, SVF type 42 in document 1000 becomes 1042.
                        // Registering it stops a later instance from being given the same id, and
                        // the call's result is not checked.
                        long typeId = (long)svfTypeId + SourceDocumentId;
                        _instanceIdGenerator.RegisterId(typeId);
                        if (!assembleTypes.TryGetValue(typeId, out assembleType))
                        {
                            // For DWG this may return a type object already cached under another
                            // generated id, so the check below compares objects as well as keys.
                            assembleType = this.CreateAssembleType(typeModelItem, typeId);
                            // A type object already yielded in this pass is neither stored under
                            // the new key nor yielded again, but it is still attached to the
                            // instance below.
                            if (!assembleTypes.ContainsValue(assembleType))
                            {
                                assembleTypes[typeId] = assembleType;
                                Logger.Trace($"Assemble Type: {typeId}");
                                yield return assembleType;
                            }
                        }
                    }

                    // Runs even when no type was found, in which case the instance gets type id 0.
                    // Items without an instance id or without geometry give null and are not
                    // yielded.
                    IObject assembleInstace = this.CreateAssembleInstance(instance, assembleType);
                    if (assembleInstace != null)
                    {
                        Logger.Trace($"    Assemble Instance: {assembleInstace.Id}");
                        yield return assembleInstace;
                    }
                    assembleType = null;
                }
            }
        }

        /// <summary>
        /// Builds the instance object for a model item, or returns null when it has no SVF instance
        /// id or no 3D geometry. The id comes from the item's SVF instance id if that is still
        /// free, otherwise from the generator.
        /// </summary>
        private IObject CreateAssembleInstance(
            ModelItem instanceObject,
            IObject assembleType)
        {
            string instanceId = instanceObject.SvfInstanceId(_sourceFile);
            if (instanceId == null)
            {
                return null;
            }

            // Register the id and regenerate a new unique id if that one already exists
            long id = Convert.ToInt64(instanceId);
            if (!_instanceIdGenerator.RegisterId(id))
            {
                id = _instanceIdGenerator.GenerateId();
            }

            long typeId = assembleType == null ? 0 : assembleType.Id;

            // Get any geometry to extract
            bool hasGeometry = false;
            // Materialised once so the same list backs both the geometry check and the deferred
            // mesh closure below.
            List<ModelItem> geometryItems = instanceObject.GetGeometry3D().ToList();
            long geometryId = 0;
            if (geometryItems.Any())
            {
                hasGeometry = true;
                geometryId = _geometryIdGenerator.GenerateId();
            }

            // A geometry id is only taken from the generator when there is geometry to attach, so
            // items without geometry use no id.
            if (hasGeometry)
            {
                // The stored transform holds only the uniform Scale; the item's own placement and
                // the offsets go into mesh extraction instead.
                Matrix3D geometryTransform = Matrix3D.Identity;
                geometryTransform.Scale(new Vector3D(Scale, Scale, Scale));
                // Type parameter names are copied from the type so consumers can tell inherited
                // values apart; with no type this is an empty array. Geometry is a Lazy, so the
                // mesh is only built on first access, and it is null when no GeometryExtractor is
                // set.
                NavisworksObject instance = new NavisworksObject
                {
                    Id = id,
                    Name = instanceObject.DisplayName,
                    UniqueId = id.ToString(),
                    IsType = false,
                    TypeId = typeId,
                    TypeParameterNames = assembleType?.Parameters.Select(p => p.Name) ?? new string[0],
                    Parameters = GetInstanceProperties(instanceObject, typeId),
                    SourceDocumentId = SourceDocumentId,
                    GeometryId = geometryId,
                    GeometryTransform = geometryTransform,
                    Geometry = new Lazy<Mesh>(
                        () => GeometryExtractor?.GetGeometry(geometryItems, instanceObject.Transform.ToMatrix3D(), false,
                            OffsetX, OffsetY, OffsetZ, true))
                };
                return instance;
            }
            return null;
        }

        /// <summary>
        /// Combines the item's transform with its ancestors' transforms. Ancestors whose class is
        /// "file", and those with no transform, are skipped.
        /// </summary>
        private Matrix3D GetElementTransform(ModelItem modelItem)
        {
            Matrix3D transform = modelItem.Transform.ToMatrix3D();

            // We may need to append matrices for any parent modelItems
            foreach (ModelItem ancestor in modelItem.Ancestors)
            {
                if (!ancestor.ClassDisplayName.Equals("file", StringComparison.OrdinalIgnoreCase) &&
                    ancestor.Transform != null)
                {
                    // Matrix3D.Append multiplies this matrix on the right, so each ancestor's
                    // transform is applied after the ones already combined.
                    transform.Append(ancestor.Transform.ToMatrix3D());
                }
            }
            return transform;
        }

        /// <summary>
        /// Returns the SVF element id as a number, or 0 when there is none. Convert.ToInt32 throws
        /// if the id is not numeric or does not fit in an int.
        /// </summary>
        private long GetGeometryHandle(ModelItem modelItem)
        {
            long geometryHandle = 0;
            string svfElementId = modelItem.SvfElementId(_sourceFile);
            if (!string.IsNullOrEmpty(svfElementId))
            {
                geometryHandle = Convert.ToInt32(svfElementId);
            }
            return geometryHandle;
        }

        /// <summary>
        /// Collects an instance's filtered properties plus the identity properties, then keeps only
        /// entries with both a name and a source group. When names repeat, ignoring case, the first
        /// one wins.
        /// </summary>
        public IEnumerable<IParameter> GetInstanceProperties(ModelItem instanceObject,
            long typeId)
        {
            List<IParameter> properties = PropertyFactory
                .GetAllProperties(instanceObject, Svf_InstancePropertyFilters().ToList()).ToList();
            // The layer name becomes the sheet name; DWG items without one fall back to the
            // category name.
            string sheetName = this.GetLayerName(instanceObject);
            if (String.IsNullOrEmpty(sheetName) && _sourceFile.isDwg)
            {
                sheetName = Name;
            }
            properties.AddRange(PropertyFactory.GetIdentityProperties(string.Empty, sheetName, SourceDocumentId,
                SourceFileName, "SVF", instanceObject.DisplayName));

            // Registered by type properties also registered as instance props so remove
            List<IParameter> parameters = new List<IParameter>();
            // The foreach casts each element to EditableParameter, so the factory must return only
            // that type or the loop throws.
            foreach (EditableParameter parameter in properties)
            {
                if (string.IsNullOrEmpty(parameter.Name) ||
                    string.IsNullOrEmpty(parameter.SourceParameterGroup))
                {
                    continue;
                }
                // Linear scan per property, so keeping duplicates out costs O(n²). A filtered
                // property named "Name" would shadow an identity property of the same name,
                // because the filtered properties are added first.
                if (!parameters.Where(c => c.Name.Equals(parameter.Name, StringComparison.InvariantCultureIgnoreCase)).Any())
                {
                    parameters.Add(parameter);
                }
            }
            return parameters;
        }

        /// <summary>
        /// Property categories left out of instance parameters. Revit type objects also use this
        /// list in CreateAssembleType, so changing it affects both.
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
                // found to be not needed unless importing to Revit
                yield return PropertyFilter.ExludeCategory("Element");
            }
            yield return PropertyFilter.ExludeCategory("Geometry");
            yield return PropertyFilter.ExludeCategory("Transform");
            yield return PropertyFilter.ExludeCategory("Material");
            yield return PropertyFilter.ExludeCategory("Entity Handle");
        }

        /// <summary>
        /// Builds a type object from the property category that fits the file kind, adds source
        /// document and unique type id parameters, and works out a family name (typeName) and type
        /// name (categoryName). DWG can return an existing type instead.
        /// </summary>
        private IObject CreateAssembleType(ModelItem instance, long typeId)
        {
            List<IParameter> parameters = new List<IParameter>();
            // Revit reads every property apart from the filtered categories, while the other kinds
            // each read one named property category. A file matching none of the flags gets only
            // the two id parameters added below.
            if (_sourceFile.isRevit)
            {
                parameters.AddRange(PropertyFactory
                    .GetAllProperties(instance, Svf_InstancePropertyFilters().ToList()).ToList());
            }
            else if (_sourceFile.isRevitIFCv2)
            {
                parameters = PropertyFactory.GetProperties(instance,
                    "LcSvf_Revit Type",
                    ExcludeInstanceProps).ToList();
            }
            else if (_sourceFile.isRevitIFCv3)
            {
                if (instance.PropertyCategories.FindCategoryByName("LcSvf_IFC Type") != null)
                {
                    parameters = PropertyFactory.GetProperties(instance,
                        "LcSvf_IFC Type",
                        ExcludeInstanceProps).ToList();
                }
                else
                {
                    parameters = PropertyFactory.GetProperties(instance,
                        "LcSvf_Element",
                        ExcludeInstanceProps).ToList();
                }
            }
            else if (_sourceFile.isDwg)
            {
                parameters = PropertyFactory.GetProperties(instance,
                    "LcSvf_General",
                    ExcludeInstanceProps).ToList();
            }

            parameters.Add(new EditableParameter("Source Document Id",
                                                    SourceDocumentId,
                                                    ParameterType.Integer));
            parameters.Add(new EditableParameter("Unique Type Id",
                                                    typeId.ToString(),
                                                    ParameterType.String));

            // Defaults used when no branch below overrides them: the parent's name as family and
            // the item's own name as type.
            string typeName = instance.Parent.DisplayName;
            string categoryName = instance.DisplayName;

            if (_sourceFile.isRevitIFCv2)
            {
                typeName =
                                     instance.GetPropertyValueString("LcSvf_Element",
                                         "LcRevitData_Element:LcRevitPropertyElementFamily");
                categoryName = instance.GetPropertyValueString("LcSvf_Element",
                                        "LcRevitData_Element:LcRevitPropertyElementType");
                // When only one of the two names is present, it is copied into the other.
                if (string.IsNullOrEmpty(typeName) && !string.IsNullOrEmpty(categoryName))
                {
                    typeName = categoryName;
                }
                else if (!string.IsNullOrEmpty(typeName) && string.IsNullOrEmpty(categoryName))
                {
                    categoryName = typeName;
                }
                // Equal names in the form "Family:Type" with exactly one colon are split; for
                // example, "Wall:Basic" gives family "Wall" and type "Basic". A value with no
                // colon or with several colons stays as it is.
                if (!string.IsNullOrEmpty(typeName) && !string.IsNullOrEmpty(categoryName) && typeName.Equals(categoryName))
                {
                    string[] names = typeName.Split(':');
                    if (names.Length == 2)
                    {
                        typeName = names[0];
                        categoryName = names[1];
                    }

                }
            }
            else if (_sourceFile.isRevitIFCv3)
            {
                // IFC layouts with an IFC Type category take the family from its IFC name; other
                // items use the element's IFC description.
                if (instance.PropertyCategories.FindCategoryByName("LcSvf_IFC Type") != null)
                {
                    typeName =
                               instance.GetPropertyValueString("LcSvf_IFC Type",
                                   "lcldrevit_parameter_IFC Type_tab:lcldrevit_parameter_IfcName [Type]_PG_IFC");
                    categoryName = instance.DisplayName;
                }
                else
                {
                    typeName =
                               instance.GetPropertyValueString("LcSvf_Element",
                                   "LcRevitData_Element:lcldrevit_parameter_IfcDescription_PG_IFC");
                    categoryName = instance.DisplayName;
                }
            }
            else if (_sourceFile.isDwg)
            {
                typeName =
                               instance.Parent.DisplayName;
                // Remove (Layer)
                if (typeName.Contains("(") && typeName.EndsWith(")"))
                {
                    // Cuts from the character before the last '(', which drops the space before it
                    // as well. For example, "Walls (A-WALL)" has '(' at 6, so Substring(0, 5)
                    // gives "Walls". Math.Max keeps the length at 0 when '(' is the first
                    // character.
                    int firstIndex = typeName.LastIndexOf('(');
                    if (firstIndex != -1)
                    {
                        typeName = typeName.Substring(0, Math.Max(0, firstIndex - 1));
                    }
                }
                categoryName = instance.DisplayName;
                // Remove [Block]
                if (categoryName.Contains("[") && categoryName.EndsWith("]"))
                {
                    // Same trimming for a trailing "[...]": "Door [D1]" has '[' at 5 and becomes
                    // "Door".
                    int lastIndex = categoryName.LastIndexOf('[');
                    if (lastIndex != -1)
                    {
                        categoryName = categoryName.Substring(0, Math.Max(0, lastIndex - 1));
                    }
                }
                IObject dwgType = null;
                // A DWG type already created under this name pair, by this category or another
                // sharing the dictionary, is returned as it is. Its original id and parameters are
                // kept, and the parameters built above are thrown away.
                if (_assembleTypeNames.TryGetValue(typeName + ":" + categoryName, out dwgType))
                {
                    return dwgType;
                }
            }
            if (categoryName != null)
            {
                // These only fill in names the property categories did not already supply. The
                // match is case-sensitive, unlike the instance de-duplication.
                if (parameters.Where(c => c.Name.Equals("Type Name")).ToList().Count == 0)
                {
                    parameters.Add(new EditableParameter("Type Name",
                                                    categoryName,
                                                    ParameterType.String));
                }
            }
            if (typeName != null)
            {
                if (parameters.Where(c => c.Name.Equals("Family Name")).ToList().Count == 0)
                {
                    parameters.Add(new EditableParameter("Family Name",
                                                    typeName,
                                                    ParameterType.String));
                }
            }
            // A type object's TypeId is its own id, and it carries no geometry.
            NavisworksObject thisType = new NavisworksObject
            {
                Id = typeId,
                Name = categoryName,
                UniqueId = typeId.ToString(),
                IsType = true,
                TypeId = typeId,
                Parameters = parameters
            };
            // A null name becomes an empty string in the key. A later type with the same pair
            // overwrites the entry.
            _assembleTypeNames[typeName + ":" + categoryName] = thisType;
            return thisType;
        }

        /// <summary>
        /// Finds the instance items under this category, with a layout that depends on the file
        /// kind. DWG and unrecognised kinds return an empty list.
        /// </summary>
        public List<ModelItem> GetInstances()
        {
            List<ModelItem> instances = new List<ModelItem>();
            if (_sourceFile.isRevit)
            {
                // Revit instances sit exactly four levels below the category items; items at other
                // depths are never collected. The hidden check applies only from the second level
                // down, while the skip rule is checked at every level.
                foreach (ModelItem level1 in _categoryModelItems)
                {
                    if (_sourceFile.SkipDetailItems && _sourceFile.SkipByIgnoreString(level1.DisplayName))
                    {
                        continue;
                    }
                    var level1Children = level1.Children.Where(c => c.IsHidden == false);
                    foreach (ModelItem level2 in level1Children)
                    {
                        if (_sourceFile.SkipDetailItems && _sourceFile.SkipByIgnoreString(level2.DisplayName))
                        {
                            continue;
                        }
                        var level2Children = level2.Children.Where(c => c.IsHidden == false);
                        foreach (ModelItem level3 in level2Children)
                        {
                            if (_sourceFile.SkipDetailItems && _sourceFile.SkipByIgnoreString(level3.DisplayName))
                            {
                                continue;
                            }
                            var level3Children = level3.Children.Where(c => c.IsHidden == false);
                            foreach (ModelItem level4 in level3Children)
                            {
                                if (_sourceFile.SkipDetailItems && _sourceFile.SkipByIgnoreString(level4.DisplayName))
                                {
                                    continue;
                                }
                                instances.Add(level4);
                            }
                        }
                    }
                }
            }
            else if (_sourceFile.isRevitIFCv2)
            {
                foreach (ModelItem modelItem in _categoryModelItems)
                {
                    if (_sourceFile.SkipDetailItems && _sourceFile.SkipByIgnoreString(modelItem.DisplayName))
                    {
                        continue;
                    }
                    instances.Add(modelItem);
                }
            }
            else if (_sourceFile.isRevitIFCv3)
            {
                foreach (ModelItem modelItem in _categoryModelItems)
                {
                    if (_sourceFile.SkipDetailItems && _sourceFile.SkipByIgnoreString(modelItem.DisplayName))
                    {
                        continue;
                    }
                    // IFC v3 items are resolved down to the nodes that carry geometry or are
                    // composite.
                    instances.AddRange(GetCompositeObjectsOrGeometry(modelItem));
                }
            }
            return instances;
        }

        /// <summary>
        /// Returns the nodes to treat as instances under an IFC v3 item. A node without an IFC Type
        /// category stands for itself as soon as one of its visible children has geometry or is
        /// composite. A node with such a category contributes those children instead. Children with
        /// neither are searched one level further down, then recursively.
        /// </summary>
        public List<ModelItem> GetCompositeObjectsOrGeometry(ModelItem modelItem)
        {
            List<ModelItem> instances = new List<ModelItem>();
            foreach (ModelItem child in modelItem.Children.Where(c => c.IsHidden == false))
            {
                if (_sourceFile.SkipDetailItems && _sourceFile.SkipByIgnoreString(child.DisplayName))
                {
                    continue;
                }
                // The check is made on the parent, not the child, so the same value is recomputed
                // on every pass of the loop.
                bool isType = (modelItem.PropertyCategories.FindCategoryByName("LcSvf_IFC Type") != null);
                if (child.IsComposite || child.HasGeometry)
                {
                    // Adding the parent and breaking stops the scan of further children, but
                    // anything collected from earlier children stays in the list.
                    if (!isType)
                    {
                        instances.Add(modelItem);
                        break;
                    }
                    instances.Add(child);
                    continue;
                }
                var grandChilds = child.Children.Where(c => c.IsHidden == false);
                foreach (var grandChild in grandChilds)
                {
                    if (_sourceFile.SkipDetailItems && _sourceFile.SkipByIgnoreString(grandChild.DisplayName))
                    {
                        continue;
                    }
                    isType = (child.PropertyCategories.FindCategoryByName("LcSvf_IFC Type") != null);
                    if (grandChild.IsComposite || grandChild.HasGeometry)
                    {
                        if (!isType)
                        {
                            instances.Add(child);
                            // This break leaves only the grandchild loop; the scan of the outer
                            // children continues.
                            break;
                        }
                        instances.Add(grandChild);
                        continue;
                    }
                    List<ModelItem> greatGrandChildren = GetCompositeObjectsOrGeometry(grandChild);
                    instances.AddRange(greatGrandChildren);
                }
            }
            return instances;
        }


        /// <summary>
        /// Reads the "Id" property from a property category as an int. It returns 0 when the
        /// category is null or has no such property.
        /// </summary>
        public static int GetId(PropertyCategory propertyCategory)
        {
            var prop = propertyCategory?.Properties.FindPropertyByDisplayName("Id");
            return prop == null ? 0 : prop.Value.ToInt32();
        }
    }
}
