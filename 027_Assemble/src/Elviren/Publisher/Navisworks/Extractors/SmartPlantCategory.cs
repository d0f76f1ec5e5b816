/*
 * Publishes SmartPlant 3D items of one category as objects, one per item and with no types. Each
 * object's id and unique id come from the item's SP3D moniker when present. Its properties come
 * from the filtered property groups plus identity properties, and its geometry from a lazy
 * extraction limited by a SmartPlantGeometryFilter. Unlike the PDS category, the geometry
 * transform is the category's model transform scaled, with no per-item transform.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elviren.Domain.Interfaces;
using Elviren.Publisher.Navisworks.Document;
using Elviren.Public.Data.Geometry;
using Elviren.Wcf.Contracts.Interfaces;
using Autodesk.Navisworks.Api;

namespace Elviren.Publisher.Navisworks.Extractors
{
    internal class SmartPlantCategory : NavisworksCategory
    {
        private readonly IEnumerable<ModelItem> _categoryModelItems;
        private readonly IdGenerator _instanceIdGenerator;
        private readonly IdGenerator _geometryIdGenerator;

        public SmartPlantCategory(string name, IEnumerable<ModelItem> categoryModelItems, 
            NavisworksPropertyFactory propertyFactory, IdGenerator instanceIdGenerator,
            IdGenerator geometryIdGenerator)
        {
            // The sequence is kept as given rather than copied, so counting and each enumeration
            // of Objects run it again.
            this._categoryModelItems = categoryModelItems;
            this._instanceIdGenerator = instanceIdGenerator;
            this._geometryIdGenerator = geometryIdGenerator;
            this.Name = name;
            this.PropertyFactory = propertyFactory;
        }

        private static string GetCategoryName(ModelItem layerNode)
        {
            return layerNode.DisplayName;
        }
        
        public override int GetObjectCount(bool excludeHidden)
        {
            return this._categoryModelItems.Count();
        }

        public override IEnumerable<IObject> Objects
        {
            get
            {
                foreach (var modelItem in this._categoryModelItems)
                {
                    // Called without a type, so every object here has TypeId 0 and no type
                    // parameter names.
                    var instance = this.CreateElvirenInstance(modelItem);

                    if (instance != null)
                        yield return instance;
                }
            }
        }

        private IEnumerable<IParameter> GetTypeProperties(string typeName)
        {
            yield break;
        }

        private IObject CreateElvirenInstance(ModelItem modelItem, IObject elvirenType = null)
        {
            var instanceId = this.GetInstanceId(modelItem);
            var handle = string.Format("{0:X}", instanceId);
            // The display name serves as both the identity name and the object name.
            var instanceName = modelItem.DisplayName;
            var geometryId = this._geometryIdGenerator.GenerateId();
            var uniqueId = this.GetSmartPlantUniqueId(modelItem);
            var propertyFilters = InstancePropertyFilters();
            var instanceProperties = this.PropertyFactory.GetAllProperties(modelItem, propertyFilters.ToList()).ToList();

            var layerName = this.GetLayerName(modelItem);
            instanceProperties.AddRange(this.PropertyFactory.GetIdentityProperties(handle, layerName, this.SourceDocumentId, this.SourceFileName, "SmartPlant 3D", instanceName, elvirenType));

            var filter = new SmartPlantGeometryFilter(modelItem);

            // Matrix3D is a struct, so scaling this copy leaves ModelTransform unchanged, and
            // every object in the category gets the same scaled transform.
            var geometryTransform = this.ModelTransform;
            geometryTransform.Scale(new System.Windows.Media.Media3D.Vector3D(Scale, Scale, Scale));

            var instance = new NavisworksObject
            {
                Id = instanceId,
                UniqueId = string.IsNullOrEmpty(uniqueId) ? handle : uniqueId,
                Name = modelItem.DisplayName,
                IsType = false,
                TypeId = elvirenType != null ? elvirenType.Id : 0,
                TypeParameterNames = elvirenType?.Parameters.Select(p => p.Name) ?? new string[] { },
                Parameters = instanceProperties,
                SourceDocumentId = this.SourceDocumentId,
                GeometryId = geometryId,
                GeometryTransform = geometryTransform
            };

            // The extractor runs on first access with offsetApplied false, element transforms
            // honoured, quality 1, and the filter built for this item.
            instance.Geometry = new Lazy<Mesh>(() =>
            {
                var geometry = GeometryExtractor?.GetGeometry(
                    modelItem.GetGeometry3D(),
                    modelItem.Transform.ToMatrix3D(),
                    false,
                    OffsetX,
                    OffsetY,
                    OffsetZ,
                    false, 1, filter);
                return geometry;
            });
            return instance;
        }

        private string GetSmartPlantUniqueId(ModelItem modelItem)
        {

            // Without its own moniker, the item uses the parent's moniker joined by "_" to its
            // display name; a parent without a moniker still yields "_" plus the display name.
            var spMoniker = modelItem.GetPropertyValueString("SP3D", "SP3d Moniker");
            if (string.IsNullOrEmpty(spMoniker) && modelItem.Parent != null)
            {
                spMoniker = modelItem.Parent.GetPropertyValueString("SP3D", "SP3d Moniker");
                spMoniker += "_" + modelItem.DisplayName;
            }

            // A non-empty moniker gets the source file prefix, so file a.nwd and moniker M give
            // "a.nwd_M".
            if (!string.IsNullOrEmpty(spMoniker))
            {
                var sourceFileName = this.GetSourceFileName(modelItem);
                if (sourceFileName != string.Empty)
                {
                    spMoniker = sourceFileName + "_" + spMoniker;
                }
            }

            // The result is capped at 256 characters; null or empty falls back to the hex handle
            // in CreateElvirenInstance.
            if (spMoniker != null && spMoniker.Length > 256) spMoniker = spMoniker.Substring(0, 256);

            return spMoniker;
        }

        private long GetInstanceId(ModelItem instance)
        {
            // Only the item's own moniker is hashed here, so items that took a parent moniker for
            // their unique id still get a generated numeric id.
            var spMoniker = instance.GetPropertyValueString("SP3D", "SP3d Moniker");
            if (spMoniker != null) 
            {
                var id = HashedId.GetHash(spMoniker);
                // When the generator does not accept the hashed id, a generated id replaces it.
                if (!this._instanceIdGenerator.RegisterId(id))
                {
                    id = this._instanceIdGenerator.GenerateId();
                }

                return id;
            }

            return this._instanceIdGenerator.GenerateId();
        }

        private static IEnumerable<PropertyFilter> InstancePropertyFilters()
        {
            // Unlike the PDS filters, the Layer and TimeLiner groups are excluded while Geometry
            // is kept.
            yield return PropertyFilter.ExludeCategory("Item");
            yield return PropertyFilter.ExludeCategory("Transform");
            yield return PropertyFilter.ExludeCategory("Layer");
            yield return PropertyFilter.ExludeCategory("Material");
            yield return PropertyFilter.ExludeCategory("TimeLiner");
        }
    }
}
