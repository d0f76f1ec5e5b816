/*
 * Turns one category's Navisworks model items from a Revit or IFC source into publishable type and
 * instance objects. The constructor copies the category's items and reads a category id from the
 * first item or its chain of first descendants. GetObjectCount and Objects both walk those items
 * through the GetInstances overloads and the recursive GetRevitInstances to find the nodes that
 * stand for instances. Objects streams its results lazily: ProcessInstances emits each type once,
 * just before its first instance, and CreateAssembleInstance then builds the instance with its id,
 * transform, geometry id and parameters. Counts and instance lists are shared through the
 * RevitSourceFile, keyed by category name, and the xref path changes SourceDocumentId while it
 * runs.
 */
using System.Collections.Generic;
using System.Linq;
using Assemble.Public.Data;
using System;
using System.Windows.Media.Media3D;
using Assemble.Public.Data.Geometry;
using Assemble.Publisher.Navisworks.Document;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Domain.Interfaces;
using Assemble.Common.Extensions;
using Assemble.Publisher.Common;
using Assemble.Publisher.Common.Publishing;
using Assemble.Publisher.Navisworks.Extractors;

namespace Assemble.Publisher.Navisworks.Extractors
{
	internal class RevitCategory : NavisworksCategory
	{
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Own copy of the category's top-level items, taken in the constructor so later walks
        /// don't depend on the caller's sequence.
        /// </summary>
        private readonly List<Autodesk.Navisworks.Api.ModelItem> _categoryModelItems;

        /// <summary>
        /// Shared per source file: holds the per-category cached instance lists and counts, plus
        /// the detail-item skip settings checked at every tree level.
        /// </summary>
        private RevitSourceFile                            _sourceFile;
        /// <summary>
        /// Supplies fallback instance ids when no id property is found; type keys are registered
        /// with it as well.
        /// </summary>
        private readonly IdGenerator                       _instanceIdGenerator;
        /// <summary>
        /// Supplies geometry ids when no element handle is found; hashed geometry ids are
        /// registered with it.
        /// </summary>
        private readonly IdGenerator                       _geometryIdGenerator;
        /// <summary>
        /// Switches instance selection, id lookup, type naming and parameter gathering to their IFC
        /// variants.
        /// </summary>
        private readonly bool                              _isIFC;
        /// <summary>
        /// When set, Objects handles each category item separately so items coming from an xref can
        /// get their own source document id.
        /// </summary>
        private readonly bool                              _xrefsDefined;
        
		public RevitCategory(string name, IEnumerable<Autodesk.Navisworks.Api.ModelItem> categoryModelItems, NavisworksPropertyFactory propertyFactory, RevitSourceFile sourceFile, IdGenerator instanceIdGenerator, IdGenerator geometryIdGenerator, bool isIFC, bool xrefsDefined)
		{
			Name = name;
            PropertyFactory = propertyFactory;
            _categoryModelItems = new List<Autodesk.Navisworks.Api.ModelItem>(categoryModelItems);
            _sourceFile = sourceFile;
            _instanceIdGenerator = instanceIdGenerator;
            _geometryIdGenerator = geometryIdGenerator;
            _isIFC = isIFC;
            _xrefsDefined = xrefsDefined;

            // The id comes from the first item or, through GetCategoryId, its first-child chain;
            // Id keeps its default when none is found.
            var categoryId = GetCategoryId(_categoryModelItems.FirstOrDefault());
            if (categoryId.HasValue)
                Id = categoryId.Value;

            // Registers this category with a zero count; GetObjectCount reads zero as "not counted
            // yet" and rebuilds.
            _sourceFile.numInstances.Add(Name, 0);
        }
        
        /// <summary>
        /// Returns the instance count plus, for non-IFC sources, the number of distinct type ids,
        /// matching the one type object Objects emits per distinct type. Example: 5 instances
        /// sharing 2 type ids give 5 + 2 = 7. A category with no instances keeps a stored 0 and is
        /// walked again on every call.
        /// </summary>
        public override int GetObjectCount(bool excludeHidden)
        {
            // The instance list is built once per category name and kept on the shared source
            // file, so later calls return a non-zero stored count without walking the tree again.
            if (!_sourceFile.categoryModelItems.ContainsKey(Name) || _sourceFile.numInstances[Name] == 0)
            {
                // Uses the counting rules of GetRevitInstances, so this list can differ from the
                // one Objects builds for the same category.
                _sourceFile.categoryModelItems[Name] = new List<Autodesk.Navisworks.Api.ModelItem>(GetInstances(true));
                _sourceFile.numInstances[Name] = _sourceFile.categoryModelItems[Name].Count;
                if (_sourceFile.numInstances[Name] > 0 && !_isIFC)
                {
                    // Instances without a type id add nothing, and repeated type ids are collapsed
                    // by Distinct before being added to the count.
                    var typeIds = _sourceFile.categoryModelItems[Name].Where(i => i.RevitInstanceTypeId(_isIFC).HasValue).Select(i => i.RevitInstanceTypeId(_isIFC).Value);
                    _sourceFile.numInstances[Name] += typeIds.Distinct().Count();
                }
            }

            return _sourceFile.numInstances[Name];
        }

		/// <summary>
		/// Lazy iterator: nothing runs until enumeration, and each enumeration starts a fresh type
		/// dictionary, so a type is emitted once per enumeration.
		/// </summary>
		public override IEnumerable<IObject> Objects
		{
			get
            {
                // Keyed by type id plus SourceDocumentId and shared across all items of this
                // enumeration, so a type already emitted for an earlier item is not emitted again.
                var assembleTypes = new Dictionary<long, IObject>();
                
                if (_xrefsDefined)
                {
                    // Saved so each item starts from the category's own source document id rather
                    // than the previous item's xref id.
                    var originalSourceDocumentId = SourceDocumentId;
                    foreach (var modelItem in _categoryModelItems)
                    {
                        // An item is processed unless detail skipping is on and its display name
                        // matches the ignore string.
                        if (!_sourceFile.SkipDetailItems || !_sourceFile.SkipByIgnoreString(modelItem.DisplayName))
                        {
                            //set instance source document id if item is coming from an xref
                            SourceDocumentId = GetSourceDocumentIdForXref(modelItem, originalSourceDocumentId);
                            // These instances must be processed while SourceDocumentId holds this
                            // item's value, because ProcessInstances uses it in type keys and
                            // CreateAssembleInstance copies it onto each instance.
                            var modelItemList = GetInstances(modelItem);
                            foreach (var assembleObject in ProcessInstances(modelItemList, assembleTypes))
                                yield return assembleObject;
                        }
                    }

                    // Restores the category's id only once the loop has run through every item.
                    SourceDocumentId = originalSourceDocumentId;
                }
                else
                {
                    // Overwrites the cached list for this category with the non-counting walk; the
                    // stored count from GetObjectCount is left unchanged.
                    _sourceFile.categoryModelItems[Name] = new List<Autodesk.Navisworks.Api.ModelItem>(GetInstances(false));
                    foreach (var assembleObject in ProcessInstances(_sourceFile.categoryModelItems[Name], assembleTypes))
                        yield return assembleObject;
                }
            }
		}

        /// <summary>
        /// Searches depth-first along first children only: returns the category id from the item,
        /// else from its first child, grandchild and so on, or null when the chain ends without
        /// one. Siblings are never examined.
        /// </summary>
        private int? GetCategoryId(Autodesk.Navisworks.Api.ModelItem item)
        {
            string cat_name = "lcldrevit_tab_type";
            string prop_name = "LcRevitPropertyElementCategoryId";
            var categoryId = item.GetPropertyValueInt(cat_name, prop_name);
            if (categoryId.HasValue)
                return categoryId;

            var instance = item.Children.FirstOrDefault();
            if (instance == null)
                return null;

            categoryId = GetCategoryId(instance);
            return categoryId;
        }

        /// <summary>
        /// Walks instances in order and interleaves output: a type object is yielded just before
        /// the first instance that uses it, then the instance itself when it has geometry.
        /// Instances without a type id get no type and a TypeId of 0.
        /// </summary>
        private IEnumerable<IObject> ProcessInstances(List<Autodesk.Navisworks.Api.ModelItem> modelItemList, Dictionary<long, IObject> assembleTypes)
        {
            int index = 0;
            foreach (var instance in modelItemList)
            {
                index++;
                IObject assembleType = null;

                //create type before creating instance if it doesn't already exist
                var revitType = instance.RevitTypeInstance(_isIFC);
                var typeId = revitType.RevitInstanceTypeId(_isIFC);
                if (typeId.HasValue)
                {
                    // Adding SourceDocumentId keeps the same type from different documents apart.
                    // Example: type id 1234 in a document with id 1000 gives key 2234.
                    // Registration happens even when the type is already known.
                    var objTypeId = typeId.Value + SourceDocumentId;
                    _instanceIdGenerator.RegisterId(objTypeId);
                    // On a hit TryGetValue sets assembleType to the existing type, so later
                    // instances still link to it.
                    if (!assembleTypes.TryGetValue(objTypeId, out assembleType))
                    {
                        assembleType = CreateAssembleType(revitType, objTypeId);
                        assembleTypes[objTypeId] = assembleType;
                        yield return assembleType;
                    }
                }

                //create instance
                var assembleInstance = CreateAssembleInstance(instance, assembleType);
                // Null means no geometry was found under the item; only the type, if new, is
                // emitted for it.
                if(assembleInstance != null)
                    yield return assembleInstance;
                
                assembleType = null;
            }
        }

        /// <summary>
        /// Returns null when no 3D geometry is found under the chosen node, so items without
        /// geometry never become instances.
        /// </summary>
        private IObject CreateAssembleInstance(Autodesk.Navisworks.Api.ModelItem revitObject, IObject assembleType)
        {
            var revitInstance = revitObject.RevitTypeInstance(_isIFC);
            // Id fallback order: Revit instance id, then element id, then the IFC TAG for IFC
            // sources, then a generated number.
            var instanceId = revitInstance.RevitInstanceId();
            if (instanceId == null)
            {
                instanceId = revitInstance.RevitElementId();
                if(instanceId == null)
                {
                    if (_isIFC)
                        instanceId = revitInstance.GetPropertyValueString("IFC", "TAG");
                    
                    if(instanceId == null)
                        instanceId = _instanceIdGenerator.GenerateId().ToString();
                }
            }
            // The chosen string must parse as a 64-bit integer; Convert.ToInt64 throws
            // FormatException on other text.
            var instId = Convert.ToInt64(instanceId);
            // 0 marks an instance with no type.
            var typeId = assembleType?.Id ?? 0;

            bool hasGeometry = false;
            // Descends through first children to the first node whose class is an instance, group
            // or composite; if the chain runs out, the starting node is used instead.
            var originalRevitObject = revitObject;
            while (!revitObject.ClassName.Equals("lcrevitinstance", StringComparison.OrdinalIgnoreCase) && 
                !revitObject.ClassName.Equals("lcrevitgroup", StringComparison.OrdinalIgnoreCase) &&
                !revitObject.ClassName.Equals("lcrevitcomposite", StringComparison.OrdinalIgnoreCase) &&
                !revitObject.ClassName.Equals("lcoaexcomposite", StringComparison.OrdinalIgnoreCase))
            {
                revitObject = revitObject.Children.First;
                if (revitObject == null)
                {
                    revitObject = originalRevitObject;
                    break;
                }
            }
            
            long geometryId = 0;
            var geometryItems = NavisworksGeometryExtensions.GetGeometry3D(revitObject).ToList();
            if (geometryItems.Any())
            {
                hasGeometry = true;
                // A non-zero element handle makes the id repeatable: the handle and the material
                // colour of every fragment are hashed together, so items with the same handle and
                // colours share a geometry id. The key has the form "handle|colour,colour";
                // Math.Abs keeps the id non-negative.
                geometryId = GetGeometryId(revitObject);
                if (geometryId != 0)
                {
                    var geometryKey = string.Format("{0}|{1}", geometryId, string.Join(",", geometryItems.Select(fm => fm.Geometry.Material().Color.ToString())));
                    geometryId = Math.Abs(GetDeterministicHashCode(geometryKey));
                    _geometryIdGenerator.RegisterId(geometryId);
                }
                else
                    geometryId = _geometryIdGenerator.GenerateId();
                
            }

            if (hasGeometry)
            {
                // Builds the element's world transform, appends the model transform, subtracts the
                // publish offsets from the translation, then appends a uniform scale. Because
                // Matrix3D.Scale appends, the offset translation is scaled as well: a translation
                // of 150 with OffsetX 100 and Scale 0.5 ends at 25.
                var transform = GetElementTransform(revitObject);
                transform.Append(ModelTransform);
                transform.OffsetX -= OffsetX;
                transform.OffsetY -= OffsetY;
                transform.OffsetZ -= OffsetZ;
                // Matrix3D is a struct, so this is a copy; the scaled copy is what the instance
                // receives.
                var newTransform = transform;
                newTransform.Scale(new Vector3D(Scale, Scale, Scale));

                // UniqueId is the numeric id as text; TypeParameterNames lists the type's
                // parameter names, or none when the instance has no type.
                var assembleInstance = new NavisworksObject()
                {
                    Id = instId,
                    Name = revitObject.DisplayName,
					UniqueId = instId.ToString(),
					IsType = false,
                    TypeId = typeId,
                    TypeParameterNames = assembleType?.Parameters.Select(p => p.Name) ?? new string[] { },
                    Parameters = GetInstanceProperties(revitInstance, typeId),
                };

                assembleInstance.SourceDocumentId = SourceDocumentId;
                assembleInstance.GeometryId = geometryId;
                assembleInstance.GeometryTransform = newTransform;
                // The mesh is built only when Value is first read, from the fragments captured
                // above and the chosen node's own transform; with no extractor the lazy value is
                // null.
                assembleInstance.Geometry = new Lazy<Mesh>(() => GeometryExtractor?.GetGeometry(geometryItems, revitObject.Transform.ToMatrix3D(), true, OffsetX, OffsetY, OffsetZ));
                return assembleInstance;
            }
         
            return null;
        }

        /// <summary>
        /// Returns the fallback id unless the ancestor second from the end of Ancestors is a Revit
        /// instance with a non-blank xref path; then the hash of the path's last '/'-separated
        /// segment is used. Example: "models/site/Arch.rvt" hashes "Arch.rvt"; a path with no '/'
        /// is hashed whole because LastIndexOfAny returns -1.
        /// </summary>
        private long GetSourceDocumentIdForXref(Autodesk.Navisworks.Api.ModelItem modelItem, long originalSourceDocumentId)
        {
            long sourceDocumentId = originalSourceDocumentId;

            // With fewer than two ancestors the index is negative, ElementAtOrDefault yields null
            // and the fallback id is kept.
            var xRefNode = modelItem.Ancestors.ElementAtOrDefault(modelItem.Ancestors.Count() - 2);
            if (xRefNode != null && xRefNode.ClassName.Equals("lcrevitinstance", StringComparison.OrdinalIgnoreCase))
            {
                var xref = xRefNode.GetPropertyValueString("LcOaXRefAttribute", "LcOaXRefAttributePath");
                if (!string.IsNullOrWhiteSpace(xref))
                    sourceDocumentId = HashedId.GetHash(xref.Substring(xref.LastIndexOfAny(new[] { '/' }) + 1));
            }

            return sourceDocumentId;
        }

        //get geometry Id from geometry items in model item
        private long GetGeometryId(Autodesk.Navisworks.Api.ModelItem revitObject)
        {
            // 0 means no handle was found; CreateAssembleInstance then uses a generated geometry
            // id.
            long geometryId = 0;
            //get geometry id from instances -  if only object with geometry
            if(revitObject.Instances != null && revitObject.Instances.First != null)
            {
                var firstInstance = revitObject.Instances.First;
                // When a different instance is listed first, the geometry is shared, and that
                // first instance's element handle identifies it, so every sharer gets the same id.
                if (!firstInstance.InstanceGuid.Equals(revitObject.InstanceGuid))
                    geometryId = GetGeometryHandle(firstInstance);
                //if this is the matching instance, look at children
                else if(revitObject.Children != null && revitObject.Children.First != null)
                {
                    // Follows first children past nested Revit instance nodes and takes the handle
                    // of the first node of another class; stops with 0 when the chain ends.
                    var child = revitObject.Children.First;
                    while(child != null)
                    {
                        if (!child.ClassName.Equals("lcrevitinstance", StringComparison.OrdinalIgnoreCase))
                        {
                            geometryId = GetGeometryHandle(child); 
                            child = null;
                        }
                        else if (child.Children != null && child.Children.First != null)
                        {
                            child = child.Children.First;
                        }
                        else
                            child = null;
                    }

                    // Falls back to the object's own element handle.
                    if (geometryId == 0)
                        geometryId = GetGeometryHandle(revitObject);
                }
            }

            return geometryId;
        }

        /// <summary>
        /// Descends first children to a Revit instance node, or keeps the starting node when none
        /// is found. It then multiplies that node's transform by each ancestor's transform from the
        /// bottom up, skipping nodes whose class display name is file.
        /// </summary>
        private Matrix3D GetElementTransform(Autodesk.Navisworks.Api.ModelItem modelItem)
        {
 
            var originalRevitObject = modelItem;
            //set transform at level of revit instance
            while (!modelItem.ClassName.Equals("lcrevitinstance", StringComparison.OrdinalIgnoreCase))
            {
                modelItem = modelItem.Children.First;
                if (modelItem == null)
                {
                    modelItem = originalRevitObject;
                    break;
                }
            }

            //get the Matrix3D transform to position the instance correctly and attach
            //to the instance where geometry will be placed
            Matrix3D transform3D = modelItem.Transform.ToMatrix3D();
            var parent = modelItem.Parent;
            while (parent != null)
            {
                if (!parent.ClassDisplayName.Equals("file", StringComparison.OrdinalIgnoreCase) && parent.Transform != null)
                {
                    // Append multiplies on the right, so under Matrix3D's row-vector convention
                    // the child transform applies first and each higher parent after it.
                    transform3D.Append(parent.Transform.ToMatrix3D());
                }

                parent = parent.Parent;
            }

            return transform3D;
        }

        //get geometry handle from navisworks model item
        private long GetGeometryHandle(Autodesk.Navisworks.Api.ModelItem modelItem)
        {
            long geometryId = 0;
            // Returns 0 when the element id is missing or blank; Convert.ToInt32 throws on
            // non-numeric text or values outside the int range.
            var elementHandleInString = modelItem.RevitElementId();
            if (!string.IsNullOrWhiteSpace(elementHandleInString))
                geometryId = Convert.ToInt32(elementHandleInString);

            return geometryId;
        }

        /// <summary>
        /// Names matched and removed when CreateAssembleType reads a type's own properties.
        /// </summary>
        private static readonly string[] ExcludeInstanceProps = new string[]{ 
                                                                "Category",
                                                                "Category Id",
                                                                "Family",
                                                                "Type",
                                                                "Id",
                                                                "Type Id",
                                                                "Family and Type",
                                                                "Diffuse",
                                                                "Ambient",
                                                                "Emissive",
                                                                "Specular",
                                                                "Wallpaint",
                                                                "Generic",
                                                                "Common"
                                                            };
        /// <summary>
        /// Gathers instance parameters in a fixed order: element data, custom data, item node data,
        /// a Unique Type Id entry, identity and category override properties, then IFC property
        /// sets for IFC sources. Order matters because the IFC renaming step keeps the first
        /// occurrence of a name unchanged.
        /// </summary>
        public IEnumerable<IParameter> GetInstanceProperties(Autodesk.Navisworks.Api.ModelItem revitObject, long typeId)
        {
            // Picks the first filter with category Element; its PropertiesToExclude remove ids and
            // shading names from element and custom data. The filter list is rebuilt on each call.
            var elementPropertyFilter = InstancePropertyFilters().ToList().FirstOrDefault(f => f.Category == "Element");

            //Element PropertyCategory first, if blank, go up until default or geometry item found
            var parameters = PropertyFactory.GetProperties(revitObject, "LcRevitData_Element", elementPropertyFilter.PropertiesToExclude).ToList();
            if (parameters.Count == 0)
            {
                if (revitObject.ClassName.Equals("lcoaexcomposite", StringComparison.OrdinalIgnoreCase) || revitObject.ClassName.Equals("lcoaexinsert", StringComparison.OrdinalIgnoreCase))
                    parameters = PropertyFactory.GetProperties(revitObject, "Element").ToList();

                if (parameters.Count == 0)
                {
                    // From here revitObject is the parent, so custom, item, layer, identity and
                    // override properties are all read from the parent as well.
                    revitObject = revitObject.Parent;
                    parameters = PropertyFactory.GetProperties(revitObject, "LcRevitData_Element", elementPropertyFilter.PropertiesToExclude).ToList();
                    if (parameters.Count == 0)
                    {
                        if (revitObject.ClassName.Equals("lcoaexcomposite", StringComparison.OrdinalIgnoreCase) || revitObject.ClassName.Equals("lcoaexinsert", StringComparison.OrdinalIgnoreCase))
                            parameters = PropertyFactory.GetProperties(revitObject, "Element").ToList();
                    }
                }
            }
                
            //Custom PropertyCategory
            parameters.AddRange(PropertyFactory.GetProperties(revitObject, "LcRevitData_Custom", elementPropertyFilter.PropertiesToExclude).ToList());

            //Item node
            var itemPropertyFilter = InstancePropertyFilters().ToList().FirstOrDefault(f => f.Category == "Item");
            parameters.AddRange(PropertyFactory.GetProperties(revitObject, "LcOaNode", itemPropertyFilter.PropertiesToExclude).ToList());

            // The instance gets only the name with an empty value; the type object carries the
            // actual key.
            if (typeId > 0)
                parameters.Add(new EditableParameter("Unique Type Id", "", ParameterType.String));

            var layerName = GetLayerName(revitObject);
            // Identity properties carry the layer name and this category's current source document
            // id and file name.
            parameters.AddRange(PropertyFactory.GetIdentityProperties(string.Empty, layerName, SourceDocumentId, SourceFileName, "Revit", "", null));
            var categoryParameters = PropertyFactory.GetOverrideCatProperties(revitObject);

            parameters.AddRange(categoryParameters);

            if (_isIFC)
            {
                var ifcParamSetNames = parameters.FirstOrDefault(c => c.Name.Equals("IfcPropertySetList"));
                if(ifcParamSetNames != null)
                {
                    // The list is split on both ';' and ',', and backslashes and double quotes are
                    // trimmed from both ends. Example: "Pset_A";"Pset_B" yields Pset_A and Pset_B,
                    // each then read as a property category.
                    var ifcPropertyGroups = (ifcParamSetNames.Value).ToString().Split(new[] { ';', ',' });
                    foreach (var ifcPropGroup in ifcPropertyGroups)
                    {
                        var cleanedName = ifcPropGroup.Trim(new[] {'\\', '"' } );
                        // The cast throws if the factory returns a parameter of another type.
                        var ifcProperties = PropertyFactory.GetProperties(revitObject, cleanedName).Cast<EditableParameter>();
                        var ifcParameters = new List<IParameter>();
                        foreach (var p in ifcProperties)
                        {
                            // Blank names and the three id names are left out.
                            if (!string.IsNullOrWhiteSpace(p.Name) && !p.Name.Equals("Type Id") && !p.Name.Equals("Source Id") && !p.Name.Equals("Source Document Id"))
                            {
                                ifcParameters.Add(p);
                            }
                        }
                        parameters.AddRange(ifcParameters);
                    }
                }
                else
                {
                    //add everything under IFC
                    var filteredProperties = IFC_InstancePropertyFilters().ToList();
                    var props = PropertyFactory.GetAllProperties(revitObject, filteredProperties);
                    parameters.AddRange(props);
                    //any parameter name listed more than once gets its source parameter set name added to the name
                    var parametersUpdated = new List<IParameter>();
                    // Each parameter must be an EditableParameter or the foreach cast throws;
                    // parameters with a blank name or blank source group are dropped here.
                    foreach (EditableParameter parameter in parameters)
                    {
                        if (!string.IsNullOrWhiteSpace(parameter.Name) && !string.IsNullOrWhiteSpace(parameter.SourceParameterGroup))
                        {
                            // The first occurrence of a name is kept as is. A later duplicate from
                            // a group other than Element gets its group in brackets, e.g. Width
                            // from Dimensions becomes "Width (Dimensions)"; duplicates named Type
                            // Id, Source Id or Source Document Id from such groups are dropped,
                            // and Element duplicates are kept unchanged.
                            if (parametersUpdated.Where(c => c.Name.Equals(parameter.Name)).Any())
                            {
                                if (!parameter.SourceParameterGroup.Equals("Element"))
                                {
                                    if (!parameter.Name.Equals("Type Id") && !parameter.Name.Equals("Source Id") && !parameter.Name.Equals("Source Document Id"))
                                    {
                                        var updatedName = parameter.Name + " (" + parameter.SourceParameterGroup + ")";
                                        // Renames the parameter object itself, not a copy.
                                        parameter.Name = updatedName;
                                        parametersUpdated.Add(parameter);
                                    }
                                }
                                else
                                    parametersUpdated.Add(parameter);
                            }
                            else
                                parametersUpdated.Add(parameter);
                        }
                    }

                    // Only this branch returns the de-duplicated list; the other paths return
                    // parameters as gathered.
                    return parametersUpdated;
                }
            }

            return parameters;
        }

        /// <summary>
        /// Rebuilt on every call; Revit Type is excluded only for IFC sources, and the last two
        /// filters carry per-property exclusions for the Item and Element categories.
        /// </summary>
        private IEnumerable<PropertyFilter> InstancePropertyFilters()
        {
            var phasePropertyFilter = PropertyFilter.ExludeCategory("Phase Created");
            yield return phasePropertyFilter;

            var elementId = PropertyFilter.ExludeCategory("Element ID");
            yield return elementId;

            var autodeskMaterial = PropertyFilter.ExludeCategory("Autodesk Material");
            yield return autodeskMaterial;

            var rebarCover = PropertyFilter.ExludeCategory("Rebar Cover");
            yield return rebarCover;

            var rebarCoverBottom = PropertyFilter.ExludeCategory("Rebar Cover - Bottom Face");
            yield return rebarCoverBottom;

            var rebarCoverTop = PropertyFilter.ExludeCategory("Rebar Cover - Top Face");
            yield return rebarCoverTop;

            var topConnection = PropertyFilter.ExludeCategory("Top Connection");
            yield return topConnection;
            
            var endConnection = PropertyFilter.ExludeCategory("End Connection");
            yield return endConnection;

            var startConnection = PropertyFilter.ExludeCategory("Start Connection");
            yield return startConnection;

            var servicesLevel = PropertyFilter.ExludeCategory("Level");
            yield return servicesLevel;

            var materialLevel = PropertyFilter.ExludeCategory("Material");
            yield return materialLevel;

            var typeIdLevel = PropertyFilter.ExludeCategory("Type Id");
            yield return typeIdLevel;

            if (_isIFC)
            {
                var revitTypeLevel = PropertyFilter.ExludeCategory("Revit Type");
                yield return revitTypeLevel;
            }

            // Item node properties with these names are kept out of instance parameters.
            var itemFilter = new PropertyFilter();
            itemFilter.Category = "Item";
            itemFilter.PropertiesToExclude = new[] {"Icon",
                                                    "Hidden",
                                                    "Required",
                                                    "Internal Type",
                                                    "Name",
                                                    "Type",
                                                    "Type Id"
                                                    };
            yield return itemFilter;

            var elementFilter = new PropertyFilter();
            elementFilter.Category = "Element";
            elementFilter.PropertiesToExclude = new[] {"Id",
                                                        "Diffuse",
                                                        "Ambient",
                                                        "Emissive",
                                                        "Specular",
                                                        "Wallpaint",
                                                        "Generic",
                                                        "Common",
                                                        "Type Id",
                                                        "Category Id"
                                                        };
            yield return elementFilter;
        }

        /// <summary>
        /// Category exclusions for the catch-all IFC property read in GetInstanceProperties; unlike
        /// the instance list it always excludes Revit Type and also excludes Item, Element,
        /// Geometry, Transform and Entity Handle.
        /// </summary>
        private IEnumerable<PropertyFilter> IFC_InstancePropertyFilters()
        {
            var phasePropertyFilter = PropertyFilter.ExludeCategory("Phase Created");
            yield return phasePropertyFilter;

            var elementId = PropertyFilter.ExludeCategory("Element ID");
            yield return elementId;

            var autodeskMaterial = PropertyFilter.ExludeCategory("Autodesk Material");
            yield return autodeskMaterial;

            var revitMaterial = PropertyFilter.ExludeCategory("Revit Material");
            yield return revitMaterial;

            var revitTypeLevel = PropertyFilter.ExludeCategory("Revit Type");
            yield return revitTypeLevel;

            var rebarCover = PropertyFilter.ExludeCategory("Rebar Cover");
            yield return rebarCover;

            var rebarCoverBottom = PropertyFilter.ExludeCategory("Rebar Cover - Bottom Face");
            yield return rebarCoverBottom;

            var rebarCoverTop = PropertyFilter.ExludeCategory("Rebar Cover - Top Face");
            yield return rebarCoverTop;

            var topConnection = PropertyFilter.ExludeCategory("Top Connection");
            yield return topConnection;

            var endConnection = PropertyFilter.ExludeCategory("End Connection");
            yield return endConnection;

            var startConnection = PropertyFilter.ExludeCategory("Start Connection");
            yield return startConnection;

            var servicesLevel = PropertyFilter.ExludeCategory("Level");
            yield return servicesLevel;

            var materialLevel = PropertyFilter.ExludeCategory("Material");
            yield return materialLevel;

            var typeIdLevel = PropertyFilter.ExludeCategory("Type Id");
            yield return typeIdLevel;

            var itemLevel = PropertyFilter.ExludeCategory("Item");
            yield return itemLevel;

            var elementLevel = PropertyFilter.ExludeCategory("Element");
            yield return elementLevel;

            var geometryLevel = PropertyFilter.ExludeCategory("Geometry");
            yield return geometryLevel;

            var transformLevel = PropertyFilter.ExludeCategory("Transform");
            yield return transformLevel;

            var materialLevel2 = PropertyFilter.ExludeCategory("Material");
            yield return materialLevel2;

            var entityHandleLevel = PropertyFilter.ExludeCategory("Entity Handle");
            yield return entityHandleLevel;
        }

        /// <summary>
        /// Builds the type object for a type node: family and type names come from the first source
        /// that yields either one, IFC sources get extra name derivations, and the type's own
        /// properties are read without ExcludeInstanceProps.
        /// </summary>
        private IObject CreateAssembleType(Autodesk.Navisworks.Api.ModelItem instance, long typeId)
        {
            var familyName = instance.GetPropertyValueString("LcRevitData_Element", "LcRevitPropertyElementFamily");
            var typeName = instance.GetPropertyValueString("LcRevitData_Element", "LcRevitPropertyElementType");
            // Lookup order: LcRevitData_Element, then the Element category, then the parent's
            // Element category; a source counts as found when either name is non-empty.
            if (string.IsNullOrEmpty(familyName) && string.IsNullOrEmpty(typeName))
            {
                familyName = instance.GetPropertyValueString("Element", "LcRevitPropertyElementFamily");
                typeName = instance.GetPropertyValueString("Element", "LcRevitPropertyElementType");
                if (string.IsNullOrEmpty(familyName) && string.IsNullOrEmpty(typeName))
                {
                    familyName = instance.Parent.GetPropertyValueString("Element", "LcRevitPropertyElementFamily");
                    typeName = instance.Parent.GetPropertyValueString("Element", "LcRevitPropertyElementType");
                }
            }

            if (_isIFC) 
            {
                //if equal logic
                if (!string.IsNullOrWhiteSpace(familyName) && !string.IsNullOrWhiteSpace(typeName) && familyName.Equals(typeName))
                {
                    // When both fields hold the same combined name, it is split at the last colon,
                    // e.g. "Basic Wall:Generic 200" gives family "Basic Wall" and type "Generic
                    // 200". A colon at index 0 is not used.
                    var delimiterIndex = familyName.LastIndexOf(':');
                    if (delimiterIndex > 0)
                    {
                        var updatedFamilyName = familyName.Substring(0, delimiterIndex);
                        var updatedTypeName = familyName.Substring(delimiterIndex + 1);
                        familyName = updatedFamilyName;
                        typeName = updatedTypeName;
                    }
                    else
                    {
                        // Without a usable colon, the first two colon-separated parts of the
                        // display name are used, when there are at least two.
                        var displayNameComponents = instance.DisplayName?.Split(new[] { ':' }) ?? new string[0];
                        if (displayNameComponents.Length >= 2)
                        {
                            familyName = displayNameComponents[0];
                            typeName = displayNameComponents[1];
                        }
                    }
                }

                // When both names are still blank, the IFC name helpers are tried; failing those,
                // the type comes from the node's display name (or its parent's when blank) and the
                // family from that node's parent.
                if (_isIFC && string.IsNullOrWhiteSpace(familyName) && string.IsNullOrWhiteSpace(typeName))
                {
                    familyName = instance.IfcFamilyName();
                    typeName = instance.IfcTypeName();
                    if (string.IsNullOrWhiteSpace(familyName) && string.IsNullOrWhiteSpace(typeName))
                    {
                        var currentNode = instance;
                        typeName = currentNode.DisplayName;
                        if (string.IsNullOrWhiteSpace(typeName))
                        {
                            currentNode = instance.Parent;
                            if (currentNode != null)
                                typeName = currentNode.DisplayName;
                        }
                        if (currentNode != null && currentNode.Parent != null)
                            familyName = currentNode.Parent.DisplayName;
                    }
                }
            }

            // Type properties are read with ExcludeInstanceProps removed by name, then the source
            // document id and the combined type key are appended.
            var properties = PropertyFactory.GetProperties(instance.RevitInstanceTypeProperties(), ExcludeInstanceProps).ToList();
            properties.Add(new EditableParameter("Source Document Id", SourceDocumentId, ParameterType.SourceInfo));
            properties.Add(new EditableParameter("Unique Type Id", typeId.ToString(), ParameterType.String));

            //Catch for types that do not have the type name property like annotations
            if (typeName != null)
            {
                // Added only when the type data didn't already supply the name, so an existing
                // Type Name wins.
                var existingTypeName = properties.Where(c => c.Name.Equals("Type Name")).ToList();
                if (existingTypeName.Count == 0)
                    properties.Add(new EditableParameter("Type Name", typeName, ParameterType.String));
            }
            
            if (familyName != null)
            {
                var existingFamilyName = properties.Where(c => c.Name.Equals("Family Name")).ToList();
                if (existingFamilyName.Count == 0)
                    properties.Add(new EditableParameter("Family Name", familyName, ParameterType.String));
            }

            // Id, UniqueId and TypeId all use the combined key, so instances that set TypeId from
            // this object's Id point back to it. Name is null when no type name was found.
            var assembleType = new NavisworksObject()
            {
                Id = typeId,
                Name = typeName,
                UniqueId = typeId.ToString(),
                IsType = true,
                TypeId = typeId,
                Parameters = properties,
            };

            return assembleType;
        }

        /// <summary>
        /// Recursive search below a category item: on each branch it returns the first node that
        /// qualifies and does not search beneath it. Nodes that don't qualify are searched through
        /// their visible children, skipping ignored detail items; a branch that finds nothing
        /// returns an empty list.
        /// </summary>
        private IEnumerable<Autodesk.Navisworks.Api.ModelItem> GetRevitInstances(Autodesk.Navisworks.Api.ModelItem categoryModelItem, bool countingObjects = false)
        {
            var modelItemList = new List<Autodesk.Navisworks.Api.ModelItem>();
            // For IFC, any node with geometry qualifies, as does a Revit instance whose class
            // display name neither starts with the category name nor equals family.
            if (_isIFC)
            {
                //additional condition for getting proper instance for IFC
                if (categoryModelItem.HasGeometry ||
                    (categoryModelItem.IsRevitInstance() && !categoryModelItem.ClassDisplayName.StartsWith(Name) && !categoryModelItem.ClassDisplayName.Equals("family", StringComparison.OrdinalIgnoreCase)))
                {
                    modelItemList.Add(categoryModelItem);
                    return modelItemList;
                }
            }
            else
            {
                //If counting objects, include if it has direct geometry and no child instances
                if (countingObjects)
                {
                    // Counting mode needs the node's own 3D fragments, a Revit instance class and
                    // no child that is itself an instance or composite; such parents are searched
                    // further so the count lands on the innermost instances.
                    bool hasDirectGeometry = false;
                    var geometryItems = NavisworksGeometryExtensions.GetGeometry3D(categoryModelItem).ToList();
                    if (geometryItems.Any())
                    {
                        hasDirectGeometry = true;
                    }
                    if (hasDirectGeometry && categoryModelItem.IsRevitInstance())
                    {
                        if (categoryModelItem.Children.FirstOrDefault(child => child.ClassName.Equals("lcrevitinstance", StringComparison.InvariantCultureIgnoreCase) || child.ClassName.Equals("lcrevitcomposite", StringComparison.InvariantCultureIgnoreCase)) == null)
                        {
                            modelItemList.Add(categoryModelItem);
                            return modelItemList;
                        }
                    }
                }
                else if (categoryModelItem.HasGeometry || categoryModelItem.IsRevitInstance())
                {
                    // Listing mode accepts a node with geometry or a Revit instance class, again
                    // only when no child is an instance or composite.
                    if (categoryModelItem.Children.FirstOrDefault(child => child.ClassName.Equals("lcrevitinstance", StringComparison.InvariantCultureIgnoreCase) || child.ClassName.Equals("lcrevitcomposite", StringComparison.InvariantCultureIgnoreCase)) == null)
                    {
                        modelItemList.Add(categoryModelItem);
                        return modelItemList;
                    }
                }
            }


            foreach (var instance in categoryModelItem.Children.Where(c => !c.IsHidden))
            {
                if (!_sourceFile.SkipDetailItems || !_sourceFile.SkipByIgnoreString(instance.DisplayName))
                {
                    var returnValue = GetRevitInstances(instance, countingObjects);
                    modelItemList.AddRange(returnValue);
                }
            }

            return modelItemList;
        }

        /// <summary>
        /// Per-item instance search used by the xref path: returns the item itself when its class
        /// is an instance, composite, group or external composite, or when it is an IFC item;
        /// otherwise it runs the listing-mode search over its visible children.
        /// </summary>
        public List<Autodesk.Navisworks.Api.ModelItem> GetInstances(Autodesk.Navisworks.Api.ModelItem modelItem)
        {
            var modelItemList = new List<Autodesk.Navisworks.Api.ModelItem>();

            //additional condition for getting proper instance for IFC
            if (modelItem.ClassName.Equals("lcrevitinstance", StringComparison.OrdinalIgnoreCase) ||
                modelItem.ClassName.Equals("lcrevitcomposite", StringComparison.OrdinalIgnoreCase) ||
                modelItem.ClassName.Equals("lcrevitgroup", StringComparison.OrdinalIgnoreCase) ||
                modelItem.ClassName.Equals("lcoaexcomposite", StringComparison.OrdinalIgnoreCase))
            {
                modelItemList.Add(modelItem);
            }
            else if (_isIFC && modelItem.IsIfcRevitItem())
            {
                modelItemList.Add(modelItem);
            }
            else
            {
                foreach (var instance in modelItem.Children.Where(c => !c.IsHidden))
                {
                    if (!_sourceFile.SkipDetailItems || !_sourceFile.SkipByIgnoreString(instance.DisplayName))
                    {
                        var returnValue = GetRevitInstances(instance);
                        modelItemList.AddRange(returnValue);
                    }
                }
            }

            return modelItemList;
        }

        /// <summary>
        /// Instance search across all category items, applying the ignore-string check to each item
        /// and each child; countingObjects is passed on to GetRevitInstances.
        /// </summary>
        public List<Autodesk.Navisworks.Api.ModelItem> GetInstances(bool countingObjects)
        {
            var modelItemList = new List<Autodesk.Navisworks.Api.ModelItem>();
            foreach (var modelItem in _categoryModelItems)
            {
                if (!_sourceFile.SkipDetailItems || !_sourceFile.SkipByIgnoreString(modelItem.DisplayName))
                {
                    //additional condition for getting proper instance for IFC
                    if (modelItem.ClassName.Equals("lcrevitinstance", StringComparison.OrdinalIgnoreCase) ||
                        modelItem.ClassName.Equals("lcrevitcomposite", StringComparison.OrdinalIgnoreCase) ||
                        modelItem.ClassName.Equals("lcrevitgroup", StringComparison.OrdinalIgnoreCase) ||
                        modelItem.ClassName.Equals("lcoaexcomposite", StringComparison.OrdinalIgnoreCase))
                    {
                        modelItemList.Add(modelItem);
                    }
                    else if (_isIFC && modelItem.IsIfcRevitItem())
                    {
                        modelItemList.Add(modelItem);
                    }
                    else
                    {
                        foreach (var instance in modelItem.Children.Where(c => !c.IsHidden))
                        {
                            if (!_sourceFile.SkipDetailItems || !_sourceFile.SkipByIgnoreString(instance.DisplayName))
                            {
                                var returnValue = GetRevitInstances(instance, countingObjects);
                                modelItemList.AddRange(returnValue);
                            }
                        }
                    }
                }
            }

            return modelItemList;
        }

        /// <summary>
        /// Reads the property displayed as Id from a property category; returns 0 when the
        /// category, its properties or the property is missing.
        /// </summary>
        public static int GetId(Autodesk.Navisworks.Api.PropertyCategory propertyCategory)
		{
			var i = propertyCategory?.Properties?.FindPropertyByDisplayName("Id");
			return i?.Value.ToInt32() ?? 0;
		}
	}
}
