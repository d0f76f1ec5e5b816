/*
 * Turns the Navisworks model items of one Revit or IFC category into publishable type and instance
 * objects. GetObjectCount and the Objects property share a per-category instance list cached on
 * the shared source file, and whichever runs first fills it through GetInstances, which walks the
 * tree with GetRevitInstances. Objects passes the instances to ProcessInstances, which yields a
 * type object the first time a type id is seen and then an instance object when geometry is found.
 * When xrefs are defined, SourceDocumentId is switched per item to a hash of the xref file name
 * and restored once all items have been enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using Assemble.Common.Extensions;
using Assemble.Domain.Interfaces;
using Assemble.Publisher.Common.Publishing;
using Autodesk.Navisworks.Api;
using NLog;
using Parameter = Assemble.Publisher.Common.Publishing.EditableParameter;
using Assemble.Publisher.Navisworks.Document;
using Assemble.Wcf.Contracts.Interfaces;

namespace Assemble.Publisher.Navisworks.Extractors
{
    internal class RevitCategory : NavisworksCategory
    {
        /// <summary>
        /// Own copy of the category's top-level nodes; GetInstances and the xref branch of Objects
        /// walk down from these.
        /// </summary>
        private readonly List<ModelItem> _categoryModelItems;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared with the other categories of the same file: numInstances and categoryModelItems
        /// are keyed by category Name, and SkipDetailItems with SkipByIgnoreString decide which
        /// nodes are skipped by display name.
        /// </summary>
        private RevitSourceFile _sourceFile;
        /// <summary>
        /// Type ids are registered here as they are met, and instances with no usable id take a
        /// generated id from it.
        /// </summary>
        private readonly IdGenerator _instanceIdGenerator;
        /// <summary>
        /// Geometry ids derived from element handles are registered here; instances whose geometry
        /// has no handle take a generated id instead.
        /// </summary>
        private readonly IdGenerator _geometryIdGenerator;
        /// <summary>
        /// Selects the IFC rules for instance detection, type naming, id fallback and property
        /// gathering.
        /// </summary>
        private readonly bool _isIFC;
        /// <summary>
        /// When set, Objects walks each category node on its own and bypasses the shared cache so
        /// that each node can carry its own SourceDocumentId.
        /// </summary>
        private readonly bool _xrefsDefined;



        /// <summary>
        /// Property names left out of a type's parameters in CreateAssembleType.
        /// </summary>
        private static readonly string[] ExcludeInstanceProps =
        {
            "Category", "Category Id", "Family", "Type", "Id", "Type Id", "Family and Type", "Diffuse",
            "Ambient", "Emissive", "Specular", "Wallpaint", "Generic", "Common"
        };

        /// <summary>
        /// Only stores its arguments, so no tree walking happens until GetObjectCount or Objects
        /// runs.
        /// </summary>
        public RevitCategory(string name, IEnumerable<ModelItem> categoryModelItems, NavisworksPropertyFactory propertyFactory, RevitSourceFile sourceFile, IdGenerator instanceIdGenerator, IdGenerator geometryIdGenerator, bool isIFC, bool xrefsDefined)
        {
            Name = name;
            PropertyFactory = propertyFactory;
            _categoryModelItems = new List<ModelItem>(categoryModelItems);

            _sourceFile = sourceFile;
            _instanceIdGenerator = instanceIdGenerator;
            _geometryIdGenerator = geometryIdGenerator;
            _isIFC = isIFC;
            _xrefsDefined = xrefsDefined;

            // initialise the count for this category to zero.
            _sourceFile.numInstances.Add(Name, 0);
        }

        /// <summary>
        /// The count is the number of instances plus, for Revit, the number of distinct type ids
        /// among them, because ProcessInstances publishes one type object per distinct type.
        /// Example: five instances, three with type ids 10, 10 and 11 and two with none, give 5 + 2
        /// = 7. For IFC only the instances are counted.
        /// </summary>
        public override int GetObjectCount(bool excludeHidden)
        {
            // The instance list is cached per category name on the source file. Counting and
            // enumeration share one tree walk, and whichever runs first fills the cache; a zero
            // count is worked out again.
            if (!_sourceFile.categoryModelItems.ContainsKey(Name) || _sourceFile.numInstances[Name] == 0)
            {
                // This list is the one the non-xref branch of Objects reuses, so a count taken
                // first saves a second walk.
                _sourceFile.categoryModelItems[Name] = new List<ModelItem>(GetInstances());
                _sourceFile.numInstances[Name] = _sourceFile.categoryModelItems[Name].Count;
                if (_sourceFile.numInstances[Name] > 0 && !_isIFC)
                {
                    // Type ids are read straight from each cached instance; instances with no type
                    // id add nothing.
                    IEnumerable<long> unNested = _sourceFile.categoryModelItems[Name].Where(i => i.RevitInstanceTypeId(_isIFC).HasValue).Select(i => (long)i.RevitInstanceTypeId(_isIFC)); ;
                    _sourceFile.numInstances[Name] += unNested.Distinct().Count();
                }
            }

            return _sourceFile.numInstances[Name];
        }

        /// <summary>
        ///     Returns a collection of objects that extract geometry and parameters
        ///     values for publishing.
        /// </summary>
        public override IEnumerable<IObject> Objects
        {
            // The getter is an iterator, so nothing runs until enumeration starts, and each
            // enumeration gets a fresh assembleTypes dictionary; types are deduplicated only
            // within one enumeration.
            get
            {
                // Keyed by the document-adjusted type id; shared by all ProcessInstances calls of
                // this enumeration so a type seen under an earlier node is not yielded again.
                Dictionary<long, IObject> assembleTypes = new Dictionary<long, IObject>();

                if (_xrefsDefined)
                {
                    // Kept so that each node's id is worked out from the category's own id and not
                    // from the previous node's xref id.
                    var originalSourceDocumentId = SourceDocumentId;
                    foreach (var modelItem in _categoryModelItems)
                    {
                        // Nodes whose display name matches the ignore string are dropped when
                        // detail items are skipped.
                        if (_sourceFile.SkipDetailItems && _sourceFile.SkipByIgnoreString(modelItem.DisplayName)) continue;
                        // ProcessInstances, CreateAssembleInstance and GetInstanceProperties all
                        // read SourceDocumentId, so it must be set before this node's instances
                        // are processed.
                        SourceDocumentId = GetSourceDocumentIdForXref(modelItem, originalSourceDocumentId);
                        // Each node is walked again here; the cached category list is neither read
                        // nor filled on this path.
                        var modelItemList = GetInstances(modelItem);
                        foreach (IObject modelObject in ProcessInstances(modelItemList, assembleTypes))
                        {
                            yield return modelObject;
                        }
                    }
                    // Runs only after the last node has been enumerated.
                    SourceDocumentId = originalSourceDocumentId;
                }
                else
                {
                    // Unlike GetObjectCount, an existing empty list is not rebuilt here.
                    if (!_sourceFile.categoryModelItems.ContainsKey(Name))
                    {
                        _sourceFile.categoryModelItems[Name] = new List<ModelItem>(GetInstances());
                    }

                    foreach (var modelObject in ProcessInstances(_sourceFile.categoryModelItems[Name], assembleTypes))
                    {
                        yield return modelObject;
                    }
                }
            }
        }

        /// <summary>
        /// For each instance, yields the type object first when its type id is new, then the
        /// instance object if one is built, so a consumer always sees a type before the instances
        /// that refer to it.
        /// </summary>
        private IEnumerable<IObject> ProcessInstances(List<ModelItem> modelItemList, Dictionary<long, IObject> assembleTypes)
        {
            Logger.Trace($"Processing {modelItemList.Count} instances");
            var index = 0;

            foreach (ModelItem instance in modelItemList)
            {
                // The counter exists only for the trace output.
                Logger.Trace($"Processing instance {++index}");

                IObject assembleType = null;
                // The type is read from RevitTypeInstance, the same node CreateAssembleInstance
                // later reads ids and properties from.
                var typeInstance = instance.RevitTypeInstance(_isIFC);
                var instanceTypeId = typeInstance.RevitInstanceTypeId(_isIFC);
                if (instanceTypeId.HasValue)
                {
                    // Adding SourceDocumentId keeps equal Revit type ids from different documents
                    // apart. Example: type 1200 in a document with id 5000 becomes key 6200.
                    var typeId = instanceTypeId.Value + SourceDocumentId;
                    // Registration happens on every occurrence, before the duplicate check.
                    _instanceIdGenerator.RegisterId(typeId);
                    if (!assembleTypes.TryGetValue(typeId, out assembleType))
                    {
                        assembleType = CreateAssembleType(typeInstance, typeId);
                        assembleTypes[typeId] = assembleType;
                        Logger.Trace($"  Assemble Type: {typeId}");
                        yield return assembleType;
                    }
                }

                // With no type the instance is built with a TypeId of 0.
                var assembleInstance = CreateAssembleInstance(instance, assembleType);
                if (assembleInstance != null)
                {
                    Logger.Trace($"    Assemble Instance: {assembleInstance.Id}");
                    yield return assembleInstance;
                }

                assembleType = null;
            }
        }

        /// <summary>
        /// Builds one instance object, or returns null when no geometry is found. The id comes from
        /// the first present of: the Revit instance id, the Revit element id, for IFC the TAG
        /// property, and a generated id.
        /// </summary>
        private IObject CreateAssembleInstance(ModelItem revitObject, IObject assembleType)
        {
            var typeInstance = revitObject.RevitTypeInstance(_isIFC);
            var instanceId = typeInstance.RevitInstanceId();
            if (instanceId == null)
            {
                instanceId = typeInstance.RevitElementId();
                if (instanceId == null)
                {
                    if (_isIFC)
                    {
                        instanceId = typeInstance.GetPropertyValueString("IFC", "TAG");
                    }
                    if (instanceId == null)
                    {
                        instanceId = _instanceIdGenerator.GenerateId().ToString();
                    }
                }
            }
            // Convert.ToInt64 throws FormatException for text that is not a whole number, such as
            // a non-numeric TAG.
            long assembleInstanceId = Convert.ToInt64(instanceId);
            long typeId = assembleType?.Id ?? 0;

            // only want to export instances that have geometry

            var exportObject = false;

            // ensure we have a ModelItem with geometry
            var modelItem = revitObject;
            // Follows first children until a node of one of the four listed classes is reached.
            // Example: a family node whose first child is an LcRevitInstance stops at that child.
            // If the chain runs out, the original item is used.
            while (!revitObject.ClassName.Equals("lcrevitinstance", StringComparison.OrdinalIgnoreCase)
                   && !revitObject.ClassName.Equals("lcrevitgroup", StringComparison.OrdinalIgnoreCase)
                   && !revitObject.ClassName.Equals("lcrevitcomposite", StringComparison.OrdinalIgnoreCase)
                   && !revitObject.ClassName.Equals("lcoaexcomposite", StringComparison.OrdinalIgnoreCase))
            {
                revitObject = revitObject.Children.First;
                if (revitObject == null)
                {
                    revitObject = modelItem;
                    break;
                }
            }
            long geometryId = 0;
            // Materialised once because the list is tested for emptiness, read for material
            // colours and captured by the lazy mesh.
            var geometryItems = revitObject.GetGeometry3D().ToList();
            if (geometryItems.Any())
            {
                exportObject = true;

                // A non-zero result is the element id of the node whose geometry this item shares.
                geometryId = GetGeometryId(revitObject);
                if (geometryId != 0)
                {
                    // Material colours are joined to the handle so that the same geometry in
                    // different colours gets different ids. Example: handle 1234 with two items
                    // gives the string "1234|" followed by both colours, whose hash is made
                    // positive.
                    string colorString = geometryId + "|" + string.Join(",", geometryItems.Select(fm => fm.Geometry.Material().Color.ToString()));
                    geometryId = Math.Abs(GetDeterministicHashCode(colorString));
                    _geometryIdGenerator.RegisterId(geometryId);
                }
                else
                {
                    // With no handle to share, the item gets a fresh id and its geometry is never
                    // reused.
                    geometryId = _geometryIdGenerator.GenerateId();
                }
            }

            if (exportObject)
            {
                // Order matters: the element and ancestor transforms, then ModelTransform
                // appended, then the offsets taken off the translation, then the scale.
                var transform = GetElementTransform(revitObject);
                transform.Append(ModelTransform);
                transform.OffsetX -= OffsetX;
                transform.OffsetY -= OffsetY;
                transform.OffsetZ -= OffsetZ;

                // Matrix3D is a struct, so this is a copy; Scale appends a uniform scale, which
                // also scales the translation that already holds the offsets.
                Matrix3D finalTransform = transform;
                finalTransform.Scale(new Vector3D(Scale, Scale, Scale));

                // Parameters are fetched now, while the mesh is built only when Geometry.Value is
                // read, using the found node's own transform and the offsets; if GeometryExtractor
                // is null the mesh is null.
                return new NavisworksObject
                {
                    Id = assembleInstanceId,
                    Name = revitObject.DisplayName,
                    UniqueId = assembleInstanceId.ToString(),
                    IsType = false,
                    TypeId = typeId,
                    TypeParameterNames = assembleType?.Parameters.Select(p => p.Name) ?? new string[0],
                    Parameters = GetInstanceProperties(typeInstance, typeId), // Flatten the output parameters
                    SourceDocumentId = SourceDocumentId,
                    GeometryId = geometryId,
                    GeometryTransform = finalTransform,
                    Geometry = new Lazy<Assemble.Public.Data.Geometry.Mesh>(() => GeometryExtractor?.GetGeometry(geometryItems, revitObject.Transform.ToMatrix3D(), true, OffsetX, OffsetY, OffsetZ, false))
                };
            }

            // ProcessInstances yields nothing for a null result.
            return null;
        }

        /// <summary>
        /// Reads the ancestor at position Count - 2 of Ancestors; with fewer than two ancestors
        /// ElementAtOrDefault gives null and the original id is kept. If that ancestor is an
        /// LcRevitInstance with an xref path, the part after the last '/' is hashed:
        /// "models/site/A.rvt" hashes "A.rvt", and a path with no '/' is hashed whole because -1 +
        /// 1 is 0.
        /// </summary>
        private long GetSourceDocumentIdForXref(ModelItem modelItem, long originalSourceDocumentId)
        {
            var sourceDocumentId = originalSourceDocumentId;
            var modelInstance = modelItem.Ancestors.ElementAtOrDefault(modelItem.Ancestors.Count() - 2);

            if (modelInstance != null)
            {
                if (modelInstance.ClassName.Equals("lcrevitinstance", StringComparison.OrdinalIgnoreCase))
                {
                    var xrefPath = modelInstance.GetPropertyValueString("LcOaXRefAttribute", "LcOaXRefAttributePath");
                    if (!string.IsNullOrEmpty(xrefPath))
                    {
                        sourceDocumentId = HashedId.GetHash(xrefPath.Substring(xrefPath.LastIndexOfAny(new[] {'/'}) + 1));
                    }
                }
            }

            return sourceDocumentId;
        }

        /// <summary>
        /// Returns 0 when the item has no first entry in Instances. If that entry has a different
        /// InstanceGuid, its element id is used, so items sharing it get the same handle. If it is
        /// this item, the first-child chain is followed past LcRevitInstance nodes and the first
        /// other node's element id is used, falling back to this item's own id.
        /// </summary>
        private long GetGeometryId(ModelItem revitObject)
        {
            long geometryId = 0;
            var firstInstance = revitObject.Instances?.First;
            if (firstInstance != null)
            {
                if (!firstInstance.InstanceGuid.Equals(revitObject.InstanceGuid))
                {
                    geometryId = GetGeometryHandle(firstInstance);
                }
                else if (revitObject.Children?.First != null)
                {
                    var childInstance = revitObject.Children.First;
                    while (childInstance != null)
                    {
                        if (!childInstance.ClassName.Equals("lcrevitinstance", StringComparison.OrdinalIgnoreCase))
                        {
                            geometryId = GetGeometryHandle(childInstance);
                            // Setting the cursor to null ends the walk after the first
                            // non-instance node.
                            childInstance = null;
                        }
                        else if (childInstance.Children?.First != null)
                        {
                            childInstance = childInstance.Children.First;
                        } else {
                            childInstance = null;
                        }
                    }

                    // Covers a chain made only of LcRevitInstance nodes as well as a found node
                    // with no element id.
                    if (geometryId == 0)
                    {
                        geometryId = GetGeometryHandle(revitObject);
                    }
                }
            }

            return geometryId;
        }

        /// <summary>
        /// Descends only to an LcRevitInstance, a narrower test than in CreateAssembleInstance,
        /// then appends each ancestor's transform, child first and root last. Ancestors shown as
        /// "file" and those with no transform are skipped, so file-level placement is left to
        /// ModelTransform.
        /// </summary>
        private Matrix3D GetElementTransform(ModelItem modelItem)
        {

            var originalModelItem = modelItem;
            // ensure we have a ModelItem with geometry
            while (!modelItem.ClassName.Equals("lcrevitinstance", StringComparison.OrdinalIgnoreCase))
            {
                modelItem = modelItem.Children.First;
                if (modelItem == null)
                {
                    modelItem = originalModelItem;
                    break;
                }
            }
            var matrix = modelItem.Transform.ToMatrix3D();

            // Run up tree appending the transforms of all parents that are not file nodes
            for (var parentModelItem = modelItem.Parent; parentModelItem != null; parentModelItem = parentModelItem.Parent)
            {
                if (!parentModelItem.ClassDisplayName.Equals("file", StringComparison.OrdinalIgnoreCase))
                {
                    if (parentModelItem.Transform != null)
                        matrix.Append(parentModelItem.Transform.ToMatrix3D());
                }
            }

            return matrix;
        }

        /// <summary>
        /// Empty or null ids give 0; text that is not a number throws FormatException, and values
        /// outside the int range throw OverflowException.
        /// </summary>
        private long GetGeometryHandle(ModelItem modelItem)
        {
            long handle = 0;
            var handleValue = modelItem.RevitElementId();
            if (!string.IsNullOrEmpty(handleValue))
            {
                handle = Convert.ToInt32(handleValue);
            }

            return handle;
        }

        /// <summary>
        /// Gathers parameters in order: element data, node data, a type marker, identity
        /// properties, override properties and then the IFC sets. Element data comes from
        /// LcRevitData_Element, or from Element for composite and insert classes, and if still
        /// empty from the parent, which then supplies every later step too.
        /// </summary>
        public IEnumerable<IParameter> GetInstanceProperties(ModelItem revitObject, long typeId)
        {
            // Takes the explicit Element filter, whose name list removes ids and material names
            // from the element data.
            var rvtDataPropsFilter = InstancePropertyFilters().ToList().FirstOrDefault(f => f.Category == "Element");
            var parameterList = PropertyFactory.GetProperties(revitObject, "LcRevitData_Element", rvtDataPropsFilter.PropertiesToExclude).ToList();
            if (parameterList.Count == 0)
            {
                // try for Composite type
                if (revitObject.ClassName.Equals("lcoaexcomposite", StringComparison.OrdinalIgnoreCase)
                    || revitObject.ClassName.Equals("lcoaexinsert", StringComparison.OrdinalIgnoreCase))
                {
                    parameterList = PropertyFactory.GetProperties(revitObject, "Element").ToList();
                }
                // search up hierachy if necessary
                if (parameterList.Count == 0)
                {
                    // From here on revitObject is the parent, so node properties, the layer name,
                    // overrides and IFC sets are all read from it.
                    revitObject = revitObject.Parent;
                    parameterList = PropertyFactory.GetProperties(revitObject, "LcRevitData_Element", rvtDataPropsFilter.PropertiesToExclude).ToList();
                    if (parameterList.Count == 0)
                    {
                        // try for Composite type
                        if (revitObject.ClassName.Equals("lcoaexcomposite", StringComparison.OrdinalIgnoreCase)
                            || revitObject.ClassName.Equals("lcoaexinsert", StringComparison.OrdinalIgnoreCase))
                        {
                            parameterList = PropertyFactory.GetProperties(revitObject, "Element").ToList();
                        }
                    }
                }
            }

            var revitFilter = InstancePropertyFilters().ToList().FirstOrDefault(f => f.Category == "Item");
            // The Item filter drops fields such as Icon, Hidden and Name from the node properties.
            parameterList.AddRange(PropertyFactory.GetProperties(revitObject, "LcOaNode", revitFilter.PropertiesToExclude).ToList());

            if (typeId > 0)
            {
                // The marker carries an empty value; the type object carries the number.
                parameterList.Add(new Parameter("Unique Type Id", "", ParameterType.Integer, ""));
            }

            var levelName = GetLayerName(revitObject);
            // The result of GetLayerName is passed with the document id and file name to the
            // identity properties.
            parameterList.AddRange(PropertyFactory.GetIdentityProperties(string.Empty, levelName, SourceDocumentId, SourceFileName, "Revit"));
            var overrideProps = PropertyFactory.GetOverrideCatProperties(revitObject);
            parameterList.AddRange(overrideProps);
            if (_isIFC)
            {
                // When the item lists its IFC property sets, only those sets are added, and the
                // list is not deduplicated.
                var ifcPropertySetList = parameterList.Where(c => c.Name.Equals("IfcPropertySetList")).FirstOrDefault();
                if (ifcPropertySetList != null)
                {
                    // Names are split on ';' or ','; a null value gives no sets. Example: a value
                    // of two quoted set names separated by ';' gives two names once quotes and
                    // backslashes are trimmed.
                    string[] propertyNames = (ifcPropertySetList.Value != null) ? ifcPropertySetList.Value.ToString().Split(new[] { ';', ',' }) : Array.Empty<string>();
                    foreach (var name in propertyNames)
                    {
                        var setName = name.Trim(new[] { '\\', '"' });
                        var ifcProps = PropertyFactory.GetProperties(revitObject, setName);
                        var actualIfcProps = new List<IParameter>();

                        foreach (Parameter parameter in ifcProps)
                        {
                            // Unnamed parameters and those reusing the reserved names Type Id,
                            // Source Id and Source Document Id are dropped.
                            if (!string.IsNullOrEmpty(parameter.Name) && !(parameter.Name.Equals("Type Id") || parameter.Name.Equals("Source Id") || parameter.Name.Equals("Source Document Id")))
                            {
                                actualIfcProps.Add(parameter);
                            }
                        }
                        parameterList.AddRange(actualIfcProps);
                    }
                }
                else
                {
                    // Without a set list, all properties outside the IFC filters are added, and
                    // the whole list is then rebuilt without duplicates.
                    var ifcProps = PropertyFactory.GetAllProperties(revitObject, IFC_InstancePropertyFilters().ToList()).ToList();
                    parameterList.AddRange(ifcProps);
                    List<IParameter> filteredParamList = new List<IParameter>();
                    foreach (Parameter parameter in parameterList)
                    {
                        // Parameters with no name or no source group are left out of the rebuilt
                        // list, including ones added earlier in this method.
                        if (!string.IsNullOrEmpty(parameter.Name) && !string.IsNullOrEmpty(parameter.SourceParameterGroup))
                        {
                            // Only the rebuilt list is searched, so the first parameter with a
                            // name keeps it whatever its group.
                            if (filteredParamList.Where(c => c.Name.Equals(parameter.Name)).Any())
                            {
                                if (!parameter.SourceParameterGroup.Equals("Element"))
                                {
                                    // rename duplicates that do not belong to "Element" group
                                    if (!(parameter.Name.Equals("Type Id") ||
                                          parameter.Name.Equals("Source Id") ||
                                          parameter.Name.Equals("Source Document Id")))
                                    {
                                        // Renaming changes the parameter object itself. Example: a
                                        // second "Height" from group "Dimensions" becomes "Height
                                        // (Dimensions)"; a duplicate from the Element group keeps
                                        // its name.
                                        var newName = parameter.Name + " (" + parameter.SourceParameterGroup + ")";
                                        parameter.Name = newName;
                                    }
                                    else
                                    {
                                        // skip this parameter as it overwrites our own inserted parameters
                                        continue;
                                    }
                                }
                            }
                            filteredParamList.Add(parameter);
                        }
                    }
                    // Returns the rebuilt list in place of parameterList.
                    return filteredParamList;
                }
            }
            return parameterList;
        }

        /// <summary>
        /// Yielded lazily, so every call builds new filters. The per-category exclusions come
        /// first, IFC adds Revit Type, and the two explicit name lists for Item and Element are
        /// what GetInstanceProperties looks up by Category.
        /// </summary>
        private IEnumerable<PropertyFilter> InstancePropertyFilters()
        {
            yield return PropertyFilter.ExludeCategory("Phase Created");
            yield return PropertyFilter.ExludeCategory("Element ID");
            yield return PropertyFilter.ExludeCategory("Autodesk Material");
            yield return PropertyFilter.ExludeCategory("Rebar Cover");
            yield return PropertyFilter.ExludeCategory("Rebar Cover - Bottom Face");
            yield return PropertyFilter.ExludeCategory("Rebar Cover - Top Face");
            yield return PropertyFilter.ExludeCategory("Top Connection");
            yield return PropertyFilter.ExludeCategory("End Connection");
            yield return PropertyFilter.ExludeCategory("Start Connection");
            yield return PropertyFilter.ExludeCategory("Level");
            yield return PropertyFilter.ExludeCategory("Material");
            yield return PropertyFilter.ExludeCategory("Type Id");
            if (_isIFC)
            {
                yield return PropertyFilter.ExludeCategory("Revit Type");
            }

            yield return new PropertyFilter
            {
                Category = "Item",
                PropertiesToExclude = new[] { "Icon", "Hidden", "Required", "Internal Type", "Name", "Type", "Type Id"}
            };
            yield return new PropertyFilter
            {
                Category = "Element",
                PropertiesToExclude = new[] { "Id", "Diffuse", "Ambient", "Emissive", "Specular", "Wallpaint", "Generic", "Common", "Type Id", "Category Id" }
            };
        }

        /// <summary>
        /// Used only with GetAllProperties for IFC items without a set list; Item and Element are
        /// excluded too because those were read earlier in GetInstanceProperties.
        /// </summary>
        private IEnumerable<PropertyFilter> IFC_InstancePropertyFilters()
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
            yield return PropertyFilter.ExludeCategory("Element");
            yield return PropertyFilter.ExludeCategory("Geometry");
            yield return PropertyFilter.ExludeCategory("Transform");
            yield return PropertyFilter.ExludeCategory("Material");
            yield return PropertyFilter.ExludeCategory("Entity Handle");
        }

        /// <summary>
        /// Builds the type object. Family and type names come from LcRevitData_Element, then from
        /// the Element category, then from the parent's Element category; IFC items then get extra
        /// parsing and fallbacks before the type properties are read.
        /// </summary>
        private IObject CreateAssembleType(ModelItem instance, long typeId)
        {
            // get the family name
            var familyName = instance.GetPropertyValueString("LcRevitData_Element",
                                                             "LcRevitPropertyElementFamily");

            // Get the type Name
            var typeName = instance.GetPropertyValueString("LcRevitData_Element",
                                                           "LcRevitPropertyElementType");

            // handle case where LcRevitData_Element props are not defined
            if (familyName.IsNullOrEmpty() && typeName.IsNullOrEmpty())
            {
                familyName = instance.GetPropertyValueString("Element", "LcRevitPropertyElementFamily");
                typeName = instance.GetPropertyValueString("Element", "LcRevitPropertyElementType");

                // handle case where Element props are not defined either
                if (familyName.IsNullOrEmpty() && typeName.IsNullOrEmpty())
                {
                    familyName = instance.Parent.GetPropertyValueString("Element", "LcRevitPropertyElementFamily");
                    typeName = instance.Parent.GetPropertyValueString("Element", "LcRevitPropertyElementType");
                }

            }

            // Anomaly handling: when family name is same as type name it can be a generic family or type name which are not unique.
            if (_isIFC && !string.IsNullOrEmpty(familyName) && !string.IsNullOrEmpty(typeName) && familyName.Equals(typeName))
            {
                // Both names hold the same "Family:Type" text, so it is split at the last colon.
                // Example: "Basic Wall:Generic 200" gives family "Basic Wall" and type "Generic
                // 200". A colon at index 0 does not count and leads to the display-name split.
                var lastColon = familyName.LastIndexOf(':');
                if (lastColon > 0)
                {
                    var parsedFamilyName = familyName.Substring(0, lastColon);
                    var parsedTypeName = familyName.Substring(lastColon + 1);
                    familyName = parsedFamilyName;
                    typeName = parsedTypeName;
                }
                else
                {
                    // Only the first two pieces are used, so "A:B:C" gives family "A" and type
                    // "B"; with no colon the names stay as they were.
                    var strings = instance.DisplayName.Split(new [] {':'});
                    if (strings.Length >= 2)
                    {
                        familyName = strings[0];
                        typeName = strings[1];
                    }
                }
            }

            // second chance for IFC data
            if (_isIFC && string.IsNullOrEmpty(familyName) && string.IsNullOrEmpty(typeName))
            {
                familyName = instance.IfcFamilyName();
                typeName = instance.IfcTypeName();
                if (string.IsNullOrEmpty(familyName) && string.IsNullOrEmpty(typeName))
                {
                    // get object name and one level up name as type name which might be an IFC instance with different properties in Attributes and Autodesk_IFC_Exchange_All properties
                    var current = instance;
                    // Falls back to display names: the type is the item's own name, or its
                    // parent's when that is empty, and the family is the name one level above
                    // whichever node gave the type.
                    typeName = current.DisplayName;
                    if (string.IsNullOrEmpty(typeName))
                    {
                        current = instance.Parent;
                        if (current != null)
                        {
                            typeName = current.DisplayName;
                        }
                    }
                    if (current != null && current.Parent != null)
                    {
                        familyName = current.Parent.DisplayName;
                    }
                }

            }

            var typeProps = instance.RevitInstanceTypeProperties().ToList();
            // Type properties are read without the names in ExcludeInstanceProps.
            var parameterList = PropertyFactory.GetProperties(typeProps, ExcludeInstanceProps).ToList();
            parameterList.Add(new Parameter("Source Document Id", SourceDocumentId, ParameterType.Double, ""));
            parameterList.Add(new Parameter("Unique Type Id", typeId.ToString(), ParameterType.Integer, ""));

            if (typeName != null)
            {
                // Type Name and Family Name are added only when the type properties do not already
                // hold them.
                if (parameterList.Where(c => c.Name.Equals("Type Name")).ToList().Count() == 0)
                    parameterList.Add(new Parameter("Type Name", typeName, ParameterType.Integer, ""));
            }
            if (familyName != null)
            {
                if (parameterList.Where(c => c.Name.Equals("Family Name")).ToList().Count() == 0)
                    parameterList.Add(new Parameter("Family Name", familyName, ParameterType.Integer, ""));

            }

            // Name can be null when no type name was found.
            return new NavisworksObject
            {
                Id = typeId,
                Name = typeName,
                UniqueId = typeId.ToString(),
                IsType = true,
                TypeId = typeId,
                Parameters = parameterList
            };
        }

        /// <summary>
        ///     This forms the heart of the Revit Instance identification. A ModelItem representing
        ///     a Revit Instance has the following forms:
        ///     1) Top level items in the Tree marked as Name = "LcRevitInstance"
        ///     2) DispayClass = Family. The first child has Name = Category
        /// </summary>
        /// <param name="categoryModelItem"></param>
        /// <returns>List of ModelItems that represent Revit instances</returns>
        private IEnumerable<ModelItem> GetRevitInstances(ModelItem categoryModelItem)
        {
            // For IFC a node is an instance when it has geometry or, as a Revit instance, its
            // ClassDisplayName neither starts with the category Name nor is "family". For Revit a
            // node with geometry or a Revit instance is taken only when no child is an
            // LcRevitInstance or LcRevitComposite. Any other node is searched through its visible
            // children.
            var instances = new List<ModelItem>();

            if (_isIFC)
            {
                if (categoryModelItem.HasGeometry || (categoryModelItem.IsRevitInstance() && !categoryModelItem.ClassDisplayName.StartsWith(Name) && !categoryModelItem.ClassDisplayName.Equals("family", StringComparison.OrdinalIgnoreCase)))
                {
                    instances.Add(categoryModelItem);
                    return instances;
                }
            } else if (categoryModelItem.HasGeometry || categoryModelItem.IsRevitInstance())
            {
                {
                    // A child of either class means the real instances sit lower, so the walk goes
                    // on into the children.
                    var firstChild = categoryModelItem.Children.FirstOrDefault(child => child.ClassName.Equals("lcrevitinstance", StringComparison.InvariantCultureIgnoreCase) || child.ClassName.Equals("lcrevitcomposite", StringComparison.InvariantCultureIgnoreCase));
                    if (firstChild == null)
                    {
                        // Assume it is a geom parameter based instance
                        instances.Add(categoryModelItem);
                        return instances;
                    }
                }
            }

            // Hidden children and ignored names are skipped; a node that fails every test and has
            // no children adds nothing.
            foreach (ModelItem childModelItem in categoryModelItem.Children.Where(c => !c.IsHidden))
            {
                if (_sourceFile.SkipDetailItems && _sourceFile.SkipByIgnoreString(childModelItem.DisplayName)) continue;
                var childInstances = GetRevitInstances(childModelItem);
                instances.AddRange(childInstances);
            }
            return instances;
        }

        /// <summary>
        /// Same tests as GetInstances() for one node, used by the xref path; the ignore-string
        /// check on this node is left to the caller.
        /// </summary>
        public List<ModelItem> GetInstances(ModelItem modelItem)
        {
            var instances = new List<ModelItem>();

            if (modelItem.ClassName.Equals("lcrevitinstance", StringComparison.OrdinalIgnoreCase)
                || modelItem.ClassName.Equals("lcrevitcomposite", StringComparison.OrdinalIgnoreCase)
                || modelItem.ClassName.Equals("lcrevitgroup", StringComparison.OrdinalIgnoreCase)
                || modelItem.ClassName.Equals("lcoaexcomposite", StringComparison.OrdinalIgnoreCase))
            {
                instances.Add(modelItem);
            }
            else if (_isIFC && modelItem.IsIfcRevitItem())
            {
                // handle IFC case
                instances.Add(modelItem);
            }
            else
            {
                foreach (ModelItem childModelItem in modelItem.Children.Where(c => !c.IsHidden))
                {
                    if (_sourceFile.SkipDetailItems && _sourceFile.SkipByIgnoreString(childModelItem.DisplayName)) continue;
                    var childInstances = GetRevitInstances(childModelItem);
                    instances.AddRange(childInstances);
                }
            }

            return instances;
        }

        /// <summary>
        /// A top-level node of one of the four classes, or an IFC Revit item, counts as one
        /// instance with no further search; any other node is searched through its visible
        /// children.
        /// </summary>
        public List<ModelItem> GetInstances()
        {
            var instances = new List<ModelItem>();
            foreach (ModelItem categoryModelItem in _categoryModelItems)
            {
                if (_sourceFile.SkipDetailItems && _sourceFile.SkipByIgnoreString(categoryModelItem.DisplayName)) continue;

                if (categoryModelItem.ClassName.Equals("lcrevitinstance", StringComparison.OrdinalIgnoreCase)
                    || categoryModelItem.ClassName.Equals("lcrevitcomposite", StringComparison.OrdinalIgnoreCase)
                    || categoryModelItem.ClassName.Equals("lcrevitgroup", StringComparison.OrdinalIgnoreCase)
                    || categoryModelItem.ClassName.Equals("lcoaexcomposite", StringComparison.OrdinalIgnoreCase))
                {
                    instances.Add(categoryModelItem);
                }
                else if (_isIFC && categoryModelItem.IsIfcRevitItem())
                {
                    // handle IFC case
                    instances.Add(categoryModelItem);
                }
                else
                {
                    foreach (ModelItem childModelItem in categoryModelItem.Children.Where(c => !c.IsHidden))
                    {
                        if (_sourceFile.SkipDetailItems && _sourceFile.SkipByIgnoreString(childModelItem.DisplayName)) continue;
                        var childInstances = GetRevitInstances(childModelItem);
                        instances.AddRange(childInstances);
                    }
                }
            }
            return instances;
        }

        /// <summary>
        /// Returns 0 when the category is null or has no property displayed as "Id".
        /// </summary>
        public static int GetId(PropertyCategory propertyCategory)
        {
            var prop = propertyCategory?.Properties.FindPropertyByDisplayName("Id");
            if (prop != null)
            {
                return prop.Value.ToInt32();
            }
            return 0;
        }
    }
}
