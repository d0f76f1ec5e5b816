using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Media3D;
using Assemble.Publisher.Common.Publishing;
using Assemble.Public.Data.Geometry;
using Assemble.Publisher.Navisworks.Document;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Domain.Interfaces;
using Autodesk.Navisworks.Api;
using Vector3D = System.Windows.Media.Media3D.Vector3D;
using NLog;

namespace Assemble.Publisher.Navisworks.Extractors
{
    // Smart Plant categories are organized along simple-part groups (geometry), assemblies and individual parts.
    internal class SmartPlantCategory : NavisworksCategory
    {
        private readonly IEnumerable<ModelItem> _categoryModelItems;
        private readonly IdGenerator _instanceIdGenerator;
        private readonly IdGenerator _geometryIdGenerator;
        private Dictionary<ulong, Matrix3D> _instanceTransforms = new Dictionary<ulong, Matrix3D>();
        /// <summary>
        /// Keyed by the source data id so repeated fragments share one generated geometry id.
        /// </summary>
        private Dictionary<ulong, long> _geometryIdMap = new Dictionary<ulong, long>(); // data id - implicit had have a distinct geometry id, but we want to ignore the same data id in case of coincident transforms
        
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public SmartPlantCategory(string name, IEnumerable<ModelItem> categoryModelItems, NavisworksPropertyFactory propertyFactory, 
            IdGenerator instanceIdGenerator, IdGenerator geometryIdGenerator)
        {
            _categoryModelItems = categoryModelItems;
            _instanceIdGenerator = instanceIdGenerator;
            _geometryIdGenerator = geometryIdGenerator;
            
            Name = name;
            PropertyFactory = propertyFactory;
        }

        private static string GetCategoryName(ModelItem layerNode)
        {
            return layerNode.DisplayName;
        }

        public override int GetObjectCount(bool excludeHidden)
        {
            // Counts model items; fragments and types yielded by Objects are not included.
            return _categoryModelItems.Count();
        }

        public override IEnumerable<IObject> Objects
        {
            get
            {
                // SHA256 gives type ids that stay the same across runs for the same type name.
                SHA256 mySHA256 = SHA256.Create();

                Dictionary<long, IObject> assembleTypes = new Dictionary<long, IObject>(); // track types, avoid collisions
                foreach (var modelItem in _categoryModelItems)
                {
                    IObject assembleType = null;

                    // type uses the full name without the enumeration
                    var typeName = modelItem.DisplayName;
                    // Only a dash after the first character splits the name, e.g. "Pipe-12" gives
                    // type "Pipe"; a leading dash keeps the whole name.
                    var idx = typeName.IndexOf('-');
                    if (idx > 0) 
                    {
                        typeName = typeName.Substring(0, idx);
                    }

                    // Takes the first 8 hash bytes as a long and clears the sign bit, so type ids
                    // are never negative.
                    var typeId = BitConverter.ToInt64(mySHA256.ComputeHash(Encoding.UTF8.GetBytes(typeName)),0) & long.MaxValue;
                    // Registered on every item; the return value is ignored because repeats of the
                    // same type are expected.
                    _instanceIdGenerator.RegisterId(typeId); // ensure instance ids don't collide with type id
                    if (!assembleTypes.TryGetValue(typeId, out assembleType))
                    {
                        assembleType = CreateAssembleType(modelItem, typeId, typeName);
                        // Compares references, so a newly created type never matches a stored one;
                        // every new id is stored and yielded.
                        if (!assembleTypes.ContainsValue(assembleType))
                        {
                            assembleTypes[typeId] = assembleType;
                            yield return assembleType;
                        }
                    }

                    // some smart plant instances consist of subsets - return those instead
                    var assembleInstances = CreateAssembleImplicitInstances(modelItem, assembleType);
                    foreach (var assembleInstance in assembleInstances) yield return assembleInstance;

                    assembleType = null;
                }
            }
        }

        private IObject CreateAssembleType(ModelItem instance, long typeId, string typeName)
        {
            // create properties: 
            // Unique Id
            // Family Name
            // Type Name

            List<IParameter> typeParameters = new List<IParameter>();
            typeParameters.Add(new EditableParameter("Source Document Id", SourceDocumentId, ParameterType.Integer));
            typeParameters.Add(new EditableParameter("Unique Type Id", typeId.ToString(), ParameterType.String));

            string familyName = "Unknown";
            var instancePath = instance.GetPropertyValueString("SP3D","System Path");
            if (!string.IsNullOrWhiteSpace(instancePath))
            {
                //take second  part of string, ex. R1-3" Sch 40 CS seam-less-4122056102590_VCJZ_0.48"
                var tokens = instancePath.Split(new[] {'\\'});
                // The second backslash-separated segment is the family name; a path without a
                // backslash leaves "Unknown".
                if (tokens.Length > 1)
                {
                    familyName = tokens[1];
                }
            }
            else
            {
                var folderPath = instance.GetPropertyValueString("SP3D","Folder Path");
                if (!string.IsNullOrWhiteSpace(folderPath))
                {
                    //take second  part of string, ex. R1-3" Sch 40 CS seam-less-4122056102590_VCJZ_0.48"
                    var tokens = folderPath.Split(new[] {'\\'});
                    if (tokens.Length > 1)
                    {
                        familyName = tokens[1];
                    }
                }

            }
            // Falls back to the parent node's class user name; this may set familyName to null,
            // which then skips the Family Name parameter.
            if (familyName.Equals("Unknown")) //is server blank lines are present - let's look at parent ones
            {
                var parent = instance.Parent;
                if (parent != null)
                {
                    familyName = parent.GetPropertyValueString("LcOaNode"
                        ,"LcOaSceneBaseClassUserName"); //Model or File hash
                }
            }
                
            if (typeName != null)
            {
                // The list starts with only the two id parameters, so these duplicate-name checks
                // always pass.
                if (typeParameters.Where(c => c.Name.Equals("Type Name")).ToList().Count == 0)
                {
                    typeParameters.Add(new EditableParameter("Type Name", typeName, ParameterType.String));
                }
            }

            if (familyName != null)
            {
                if (typeParameters.Where(c => c.Name.Equals("Family Name")).ToList().Count == 0)
                {
                    typeParameters.Add(new EditableParameter("Family Name", familyName, ParameterType.String));
                }
            }

            // type properties can possibly be standardized
            return new NavisworksObject // type
            {
                Id = typeId,
                Name = typeName, // click behavior
                UniqueId = typeId.ToString(),
                IsType = true,
                TypeId = typeId,
                Parameters = typeParameters
            };
        }

        private IEnumerable<IParameter> GetTypeProperties(
                    string typeName)
        {
            yield break;
        }

        private IObject CreateAssembleInstance(ModelItem modelItem, IObject assembleType = null)
        {
            long instanceId = GetInstanceId(modelItem);
            string handle = string.Format("{0:X}", instanceId);
            string displayName = modelItem.DisplayName; // smart plant naming status
            long geometryId = _geometryIdGenerator.GenerateId();
            string uId = GetSmartPlantUniqueId(modelItem);

            List<IParameter> instanceParameters = PropertyFactory.GetAllProperties(modelItem, InstancePropertyFilters().ToList()).ToList();
            string layername = GetLayerName(modelItem);
            instanceParameters.AddRange(PropertyFactory.GetIdentityProperties(handle, layername,
                SourceDocumentId, SourceFileName, "SmartPlant 3D", displayName, assembleType));

            var filter = new SmartPlantGeometryFilter(modelItem);

            // Struct copy; ModelTransform itself is not scaled.
            Matrix3D scaleMatrix = ModelTransform;
            scaleMatrix.Scale(new Vector3D(Scale, Scale, Scale)); // apply scale

            return new NavisworksObject
            {
                Id = instanceId,
                UniqueId = String.IsNullOrWhiteSpace(uId) ? handle : uId,
                Name = modelItem.DisplayName,
                IsType = false,
                TypeId = assembleType != null ? assembleType.Id : 0,
                TypeParameterNames = assembleType?.Parameters.Select(p => p.Name) ?? new string[] { },
                Parameters = instanceParameters,
                SourceDocumentId = this.SourceDocumentId,

                GeometryId = geometryId,
                // offset applied when the file is opened
                GeometryTransform = scaleMatrix,
                Geometry = new Lazy<Mesh>(() => GeometryExtractor?.GetGeometry(modelItem.GetGeometry3D(), modelItem.Transform.ToMatrix3D(), false, OffsetX, OffsetY, OffsetZ, false, 1, filter))
            };
        }

        private IEnumerable<IObject> CreateAssembleImplicitInstances(ModelItem modelItem, IObject assembleType = null)
        {
            List<IObject> allImplicitGeometries = new List<IObject>();

            long instanceId = GetInstanceId(modelItem);
            string handle = $"{instanceId:X}";
            string displayName = modelItem.DisplayName; // smart plant naming status
            string uId = GetSmartPlantUniqueId(modelItem);

            List<IParameter> instanceParameters = PropertyFactory.GetAllProperties(modelItem, InstancePropertyFilters().ToList()).ToList();
            string layername = GetLayerName(modelItem);
            
            instanceParameters.AddRange(PropertyFactory.GetIdentityProperties(handle, layername,
                SourceDocumentId, SourceFileName, "SmartPlant 3D", displayName, assembleType));

            var filter = new SmartPlantGeometryFilter(modelItem);
            // Only geometry accepted by the filter is turned into instances; an item with none
            // yields nothing.
            var allGeometryItems = modelItem.GetGeometry3D().Where(m => filter.Accept(m)).ToList();
            foreach (var geometryItem in allGeometryItems)
            {
                // implicit geometry extraction - NOTE: failure to extract geometry will cause fragments to be created previously, but now we just bypass
                var fragGeometries = GeometryExtractor.GetImplicitGeometry(geometryItem, false);
                
                // convert these into separate instances - each geometry gets a separate id
                foreach (var fragIndex in fragGeometries.Keys)
                {
                    var geomId = fragGeometries[fragIndex].GeometryId;
                    var transform = fragGeometries[fragIndex].Transform;
                    // The first sighting of a data id gets a new geometry id; later sightings
                    // reuse it.
                    if (!_geometryIdMap.ContainsKey(geomId))
                    {
                        _geometryIdMap[geomId] = _geometryIdGenerator.GenerateId();
                    }

                    if (_geometryIdMap.TryGetValue(geomId, out long geometryId))
                    {
                        Matrix3D fragTransform = Matrix3D.Identity;
                        // Repeats keep the first transform's rotation and scale and get an offset
                        // relative to the first occurrence, e.g. offsets 10 then 15 give 5.
                        if (_instanceTransforms.ContainsKey(geomId))
                        {
                            fragTransform = _instanceTransforms[geomId];
                            fragTransform.OffsetX = transform.OffsetX - fragTransform.OffsetX;
                            fragTransform.OffsetY = transform.OffsetY - fragTransform.OffsetY;
                            fragTransform.OffsetZ = transform.OffsetZ - fragTransform.OffsetZ;
                        }
                        else
                        {
                            // first geometry transform associated with this geometry id, don't apply anything.
                            _instanceTransforms.Add(geomId, transform);
                        }

                        // but add model transform
                        fragTransform.Append(ModelTransform);

                        // apply scale
                        var scaleMatrix = fragTransform;
                        scaleMatrix.Scale(new Vector3D(Scale, Scale, Scale)); // apply scale

                        allImplicitGeometries.Add(new NavisworksObject
                        {
                            Id = instanceId,
                            UniqueId = String.IsNullOrWhiteSpace(uId) ? handle : uId,
                            Name = modelItem.DisplayName,
                            IsType = false,
                            TypeId = assembleType != null ? assembleType.Id : 0,
                            TypeParameterNames = assembleType?.Parameters.Select(p => p.Name) ?? new string[] { },
                            Parameters = instanceParameters,
                            SourceDocumentId = this.SourceDocumentId,

                            GeometryId = geometryId,
                            // offset applied when the file is opened
                            GeometryTransform = scaleMatrix,
                            Geometry = new Lazy<Mesh>(() => GeometryExtractor?.GetFragmentGeometry(geometryItem, fragIndex))
                        });
                    }
                }
            }

            return allImplicitGeometries;
        }

        private string GetSmartPlantUniqueId(ModelItem modelItem)
        {
            // A leaf without a moniker uses the parent's moniker plus its own name; an empty
            // parent moniker still produces "_Name".
            string uId = modelItem.GetPropertyValueString("SP3D", "SP3d Moniker");
            if (string.IsNullOrWhiteSpace(uId) && modelItem.Parent != null)
            {
                //not found - could be because it is a leaf node - try getting parent smart plant id
                uId = modelItem.Parent.GetPropertyValueString("SP3D", "SP3d Moniker");
                // The value is never null after this, though it can still be empty.
                uId = uId + "_" + modelItem.DisplayName;
            }

            //we will prefix all uids with source file name so to help them be a bit unique 
            //so if the same file is writen twice both will be present in data cache - maintaining cache integrity
            //does not solve multiple reviewers publishing te same file ..but that is not one to one model anyway. 
            if (!string.IsNullOrWhiteSpace(uId))
            {
                string sourceFile = GetSourceFileName(modelItem);
                if (sourceFile != string.Empty)
                {
                    uId = sourceFile + "_" + uId;
                }
            }

            // uids are limited to 256 characters - cut off the end
            if (uId.Length > 256)
            {
                // Keeps the first 256 characters, so distinct ids sharing that prefix become
                // equal.
                uId = uId.Substring(0, 256);
            }

            return uId;
        }

        // get instance unique id from smartplant moniker, using simple hash algorithm
        private long GetInstanceId(ModelItem instance)
        {
            //  get the SmartPlant ID
            string moniker = instance.GetPropertyValueString("SP3D", "SP3d Moniker");
            if (moniker != null)
            {
                // A colliding hash falls back to a generated id, so the same moniker may get
                // different ids in different runs.
                long instanceId = HashedId.GetHash(moniker);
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

        // properties to exclude from instances
        private static IEnumerable<PropertyFilter> InstancePropertyFilters()
        {
            yield return PropertyFilter.ExludeCategory("Item");
            yield return PropertyFilter.ExludeCategory("Transform");
            yield return PropertyFilter.ExludeCategory("Layer");
            yield return PropertyFilter.ExludeCategory("Material");
            yield return PropertyFilter.ExludeCategory("TimeLiner");
        }
    }
}
