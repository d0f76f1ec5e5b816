/*
 * Publishes PDS plant items of one category as objects, classing each item as piping, equipment or
 * structural from its PDS Component Data properties. Objects walks the category's items lazily.
 * The first time a type name appears, it creates a type through the null-type manager and yields
 * it ahead of the instance that refers to it. Each instance gets an id from the DMRS value or a
 * generator, a transform built from its own and its ancestors' transforms, filtered and adjusted
 * properties, and a lazily extracted mesh that uses the shared GeometryExtractor and offsets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Elviren.Domain.Interfaces;
using Elviren.Publisher.Common.Publishing;
using Elviren.Publisher.Navisworks.Document;
using Elviren.Public.Data.Geometry;
using Elviren.Wcf.Contracts.Interfaces;
using Autodesk.Navisworks.Api;

namespace Elviren.Publisher.Navisworks.Extractors
{
    internal class PdsCategory : NavisworksCategory
    {
        private readonly IEnumerable<ModelItem> _categoryModelItems;
        private readonly IdGenerator _objectIdGenerator;
        private readonly IdGenerator _geometryIdGenerator;
        private readonly NullTypesManager _nullTypeManager;

        public PdsCategory(string name, IEnumerable<ModelItem> categoryModelItems, NavisworksPropertyFactory propertyFactory, IdGenerator objectIdGenerator, IdGenerator geometryIdGenerator, NullTypesManager nullTypeManager)
        {
            this.Name = name;
            this.PropertyFactory = propertyFactory;
            // The item list is copied so that counting and each enumeration of Objects see the
            // same items.
            this._categoryModelItems = categoryModelItems.ToList();
            this._objectIdGenerator = objectIdGenerator;
            this._geometryIdGenerator = geometryIdGenerator;
            this._nullTypeManager = nullTypeManager;
        }

        public override int GetObjectCount(bool excludeHidden)
        {
            return this._categoryModelItems.Count();
        }

        public override IEnumerable<Wcf.Contracts.Interfaces.IObject> Objects
        {
            get
            {
                foreach (var modelItem in this._categoryModelItems)
                {
                    IObject type = null;
                    var typeName = GetTypeName(modelItem);
                    // Items with no type name, such as equipment, get no type and are published
                    // with TypeId 0.
                    if (typeName != null)
                    {
                        // Types are cached in the manager, so a type is created and yielded once,
                        // before the first instance that uses it; later items reuse the cached
                        // type without yielding it again.
                        if (!this._nullTypeManager.TryGetType(typeName, out type))
                        {
                            type = this._nullTypeManager.CreateType(typeName, this.SourceDocumentId, new IParameter[] { }, this._objectIdGenerator);
                            yield return type;
                        }
                    }

                    var instance = this.CreateElvirenInstance(modelItem, type);
                    if (instance != null)
                        yield return instance;

                    type = null;
                }
            }
        }

        private IObject CreateElvirenInstance(ModelItem modelItem, IObject elvirenType)
        {
            var id = this.GetInstanceId(modelItem);
            var uniqueId = this.GetUniqueId(modelItem);

            // Formats the id in hexadecimal, so 6703 gives "1A2F"; this handle becomes the unique
            // id when the item has no stable id.
            var handle = string.Format("{0:X}", id);
            var instanceTransform = modelItem.Transform.ToMatrix3D();

            // Builds the full transform by appending each ancestor's transform after the item's
            // own, skipping file nodes, and then appending the model transform.
            foreach (var ancestor in modelItem.Ancestors)
            { 
                if (ancestor.ClassDisplayName.Equals("file", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (ancestor.Transform != null)
                {
                    instanceTransform.Append(ancestor.Transform.ToMatrix3D());
                }
            }

            instanceTransform.Append(ModelTransform);

            var applyTransform = false;
            // Offsets are subtracted only from a non-identity transform, and applyTransform tells
            // the geometry extractor that the offset has been applied.
            if (!instanceTransform.IsIdentity)
            {
                applyTransform = true;
                instanceTransform.OffsetX -= OffsetX;
                instanceTransform.OffsetY -= OffsetY;
                instanceTransform.OffsetZ -= OffsetZ;
            }

            // Matrix3D is a struct, so scaling this copy leaves instanceTransform unchanged.
            var geometryTransform = instanceTransform;
            geometryTransform.Scale(new System.Windows.Media.Media3D.Vector3D(Scale, Scale, Scale));

            // The name is looked up with the category's own name, so only categories named
            // Equipment or Structural get a non-null instance name.
            var instance = new NavisworksObject
            {
                Id = id,
                UniqueId = string.IsNullOrEmpty(uniqueId) ? handle : uniqueId,
                Name = this.GetInstanceName(modelItem, this.Name),
                IsType = false,
                TypeId = elvirenType != null ? elvirenType.Id : 0,
                TypeParameterNames = elvirenType?.Parameters.Select(p => p.Name) ?? new string[] { },
                Parameters = GetInstanceProperties(modelItem, elvirenType, handle),
                SourceDocumentId = SourceDocumentId,
                GeometryId = this._geometryIdGenerator.GenerateId(),
                GeometryTransform = geometryTransform
            };

            // Geometry is extracted only when the lazy value is first read, using the
            // GeometryExtractor and offsets current at that time; a null extractor gives a null
            // mesh.
            instance.Geometry = new Lazy<Mesh>(() =>
            {
                var geometry = GeometryExtractor?.GetGeometry(
                    modelItem.GetGeometry3D(),
                    modelItem.Transform.ToMatrix3D(),
                    applyTransform,
                    OffsetX,
                    OffsetY,
                    OffsetZ);
                return geometry;
            });
            return instance;
        }

        private long GetInstanceId(ModelItem modelItem)
        {
            // The DMRS value is read as hexadecimal, so "1A2F" becomes id 6703; a value that
            // cannot be parsed gets a generated id instead.
            var pdmsUniqueId = modelItem.GetPropertyValueString("DMRS", "Value");
            if (pdmsUniqueId != null)
            {
                if (!long.TryParse(pdmsUniqueId, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long id))
                {
                    id = this._objectIdGenerator.GenerateId();
                    return id;
                }

                // When the generator does not accept the parsed id, a fresh one is generated so
                // the instance still gets an id.
                if (!this._objectIdGenerator.RegisterId(id))
                {
                    id = this._objectIdGenerator.GenerateId();
                }

                return id;
            }

            // Items without a DMRS value always get a generated id.
            return this._objectIdGenerator.GenerateId();
        }

        private IEnumerable<IParameter> GetInstanceProperties(ModelItem modelItem, IObject elvirenType, string handle)
        {
            // Properties in the groups excluded by InstancePropertyFilters are left out, and Pipe
            // Length is rewritten before the identity properties are added.
            var result = this.TransformProperties(this.PropertyFactory.GetAllProperties(modelItem, InstancePropertyFilters().ToList())).ToList();

            var layerName = this.GetLayerName(modelItem);
            result.AddRange(this.PropertyFactory.GetIdentityProperties(handle, layerName, this.SourceDocumentId, this.SourceFileName, "PDS", string.Empty, elvirenType));

            return result;
        }

        private IEnumerable<IParameter> TransformProperties(IEnumerable<IParameter> allProperties)
        {
            foreach (var parameter in allProperties)
            {
                // Matches a string like "1,250.5 \"": the trailing space and inch mark are
                // dropped, thousands separators are allowed, and 1250.5 is emitted as a Length
                // parameter in inches. Any other parameter, or a value that does not parse, passes
                // through unchanged.
                if (parameter.Name == "Pipe Length" && parameter.Value is string val && val.EndsWith(" \"") && double.TryParse(val.Substring(0, val.Length - 2), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double newValue))
                {
                    yield return new EditableParameter("Length", newValue, ParameterType.String, "Inch", "Dimensions");
                }
                else
                {
                    yield return parameter;
                }
            }
        }

        private static IEnumerable<PropertyFilter> InstancePropertyFilters()
        {
            yield return PropertyFilter.ExludeCategory("Item");
            yield return PropertyFilter.ExludeCategory("Geometry");
            yield return PropertyFilter.ExludeCategory("Transform");
            yield return PropertyFilter.ExludeCategory("Material");
            yield return PropertyFilter.ExludeCategory("DrawingTransform");
        }

        public static string GetCategoryName(ModelItem modelItem)
        {
            // The checks run in order, so an item whose PDS data holds both 3D-OE and Equip No is
            // classed as Piping. Items without PDS Component Data, or with none of these
            // properties, get null.
            var pdsCategory = modelItem.PropertyCategories.FindCategoryByDisplayName("PDS Component Data");

            if (pdsCategory != null)
            {
                if (pdsCategory.Properties.FindPropertyByDisplayName("3D-OE") != null)
                    return "Piping";

                if (pdsCategory.Properties.FindPropertyByDisplayName("Equip No") != null || 
                    pdsCategory.Properties.FindPropertyByDisplayName("Equip no") != null)
                    return "Equipment";

                if (pdsCategory.Properties.FindPropertyByDisplayName("Member No") != null || 
                    pdsCategory.Properties.FindPropertyByDisplayName("Member no") != null ||
                    pdsCategory.Properties.FindPropertyByDisplayName("Section") != null)
                    return "Structural";
            }

            return null;
        }

        public static string GetTypeName(ModelItem modelItem)
        {
            return GetTypeName(modelItem, GetCategoryName(modelItem));
        }

        public static string GetTypeName(ModelItem modelItem, string categoryName)
        {
            switch (categoryName)
            {
                case "Piping":
                    // A Pipe Length property marks a pipe; any other piping item is a pipe
                    // component.
                    return modelItem.GetPropertyValueString("PDS Component Data", "Pipe Length") != null ? "Pipe" : "Pipe Component";
                case "Structural":
                    // Structural items are typed by their Section value, which is null when that
                    // property is absent.
                    return modelItem.GetPropertyValueString("PDS Component Data", "Section");
                default:
                    return null;
            }
        }
        public static string GetInstanceName(ModelItem modelItem, string categoryName)
        {
            switch (categoryName)
            {
                case "Equipment":
                    return modelItem.GetPropertyValueString("PDS Component Data", "Equip No");
                case "Structural":
                    // Member No is preferred, with Section as the fallback.
                    return modelItem.GetPropertyValueString("PDS Component Data", "Member No") ?? modelItem.GetPropertyValueString("PDS Component Data", "Section"); 
                default:
                    return null;
            }
        }
    }
}
