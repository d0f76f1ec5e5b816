/*
 * Turns a list of PDS model items into exported objects. The Objects iterator picks a category and
 * type name for each item from its "PDS Component Data" properties. The first time a type name is
 * seen, it yields a parameterless type from the NullTypesManager, then yields one instance per
 * item. Each instance gets an id from the DMRS property or a generator, a unique id from the
 * inherited stable-id lookup, filtered and adjusted parameters, and a matrix built from the item,
 * its ancestors and ModelTransform. Geometry is wrapped in Lazy, so meshes are extracted only when
 * read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media.Media3D;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Domain.Interfaces;
using Assemble.Publisher.Navisworks.Document;
using Assemble.Publisher.Common.Publishing;
using Assemble.Public.Data.Geometry;
using Autodesk.Navisworks.Api;
using Vector3D = System.Windows.Media.Media3D.Vector3D;
using NLog;

namespace Assemble.Publisher.Navisworks.Extractors
{
    internal class PdsCategory : NavisworksCategory
    {
        private readonly IEnumerable<ModelItem> _categoryModelItems;
        private readonly IdGenerator _objectIdGenerator;
        private readonly IdGenerator _geometryIdGenerator;
        private readonly NullTypesManager _nullTypeManager;

        public PdsCategory(
            string name,
            IEnumerable<ModelItem> categoryModelItems,
            NavisworksPropertyFactory propertyFactory,
            IdGenerator objectIdGenerator,
            IdGenerator geometryIdGenerator,
            NullTypesManager nullTypeManager)
        {
            Name = name;
            PropertyFactory = propertyFactory;
            // Copying to a list keeps GetObjectCount and repeated enumeration of Objects from
            // re-running the caller's sequence.
            _categoryModelItems = categoryModelItems.ToList();
            _objectIdGenerator = objectIdGenerator;
            _geometryIdGenerator = geometryIdGenerator;
            _nullTypeManager = nullTypeManager;
        }

        public override int GetObjectCount(bool excludeHidden)
        {
            // Counts model items whatever excludeHidden is. The types yielded by Objects are not
            // part of this number.
            return _categoryModelItems.Count();
        }

        public override IEnumerable<IObject> Objects
        {
            get
            {
                foreach (var modelItem in _categoryModelItems)
                {
                    IObject assembleType = null;
                    string typename = GetTypeName(modelItem);
                    // When the manager already holds the type, TryGetType fills assembleType and
                    // nothing extra is yielded. A new type is yielded before its first instance. A
                    // null type name leaves assembleType null, so the instance gets TypeId 0.
                    if (typename != null && !_nullTypeManager.TryGetType(typename, out assembleType))
                    {
                        assembleType = _nullTypeManager.CreateType(typename, SourceDocumentId, new IParameter[] {}, _objectIdGenerator);
                        yield return assembleType;
                    }

                    IObject assembleInstance = CreateAssembleInstance(modelItem, assembleType);
                    if (assembleInstance != null) yield return assembleInstance;

                    assembleType = null;
                }
            }
        }

        private IObject CreateAssembleInstance(ModelItem modelItem, IObject assembleType)
        {
            long instanceId = GetInstanceId(modelItem);
            string uniqueId = GetUniqueId(modelItem);
            var handle = String.Format("{0:X}", instanceId);

            // create a matrix for this
            Matrix3D matrix = modelItem.Transform.ToMatrix3D();

            //apply xform and offset from amibent nodes
            foreach (var parent in modelItem.Ancestors)
            {
                // Nodes whose class display name is "file" (any case) are skipped, as are
                // ancestors with a null Transform. Each remaining ancestor matrix is appended
                // after the item's own, so it acts on points later.
                if (String.Compare(parent.ClassDisplayName, "file", StringComparison.OrdinalIgnoreCase) != 0 && parent.Transform != null)
                {
                    matrix.Append(parent.Transform.ToMatrix3D());
                }
            }

            // apply root transform
            matrix.Append(ModelTransform);

            bool applyTransform = false;
            // The document offset is subtracted only from a non-identity matrix. For example, a
            // translation of (1000, 0, 0) with OffsetX 1000 becomes (0, 0, 0). applyTransform
            // records this for the geometry extractor.
            if (!matrix.IsIdentity)
            {
                applyTransform = true;
                // the offset isn't in the geometry, so we need to offset the parent matrix
                matrix.OffsetX -= OffsetX;
                matrix.OffsetY -= OffsetY;
                matrix.OffsetZ -= OffsetZ;
            }

            // apply scale - if model is too large to reasonably render, add scale
            var scaleTransform = matrix;
            // Matrix3D is a struct, so this scales a copy. Scale is appended after the offset, so
            // translations shrink too: with Scale 0.5, a translation of 10 becomes 5.
            scaleTransform.Scale(new Vector3D(Scale, Scale, Scale));

            // UniqueId falls back to the hex handle when no stable id is found. The mesh is built
            // from the item's own transform, while GeometryTransform carries the composed matrix.
            // If GeometryExtractor is null, the Lazy yields null.
            return new NavisworksObject
            {
                Id = instanceId,
                UniqueId = String.IsNullOrWhiteSpace(uniqueId) ? handle : uniqueId,
                Name = GetInstanceName(modelItem, Name),
                IsType = false,
                TypeId = assembleType != null ? assembleType.Id : 0,
                TypeParameterNames = assembleType?.Parameters.Select(p => p.Name) ?? new string[] { },
                Parameters = GetInstanceProperties(modelItem, assembleType, handle),
                SourceDocumentId = this.SourceDocumentId,

                // use lazy-loading for geometry
                GeometryId = _geometryIdGenerator.GenerateId(),
                GeometryTransform = scaleTransform,
                Geometry = new Lazy<Mesh>(() => GeometryExtractor?.GetGeometry(modelItem.GetGeometry3D(), modelItem.Transform.ToMatrix3D(), applyTransform, OffsetX, OffsetY, OffsetZ)),
            };
        }

        private long GetInstanceId(ModelItem modelItem)
        {
            // look in DMRS category for 'Value'
            string idString = modelItem.GetPropertyValueString("DMRS", "Value");
            
            if (idString != null)
            {
                // The DMRS value is read as hexadecimal, so "1A" gives 26. If RegisterId returns
                // false, a generated id replaces the parsed one. A missing or unparsable value
                // falls through to a generated id.
                if (long.TryParse(idString, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long id))
                {
                    if (!_objectIdGenerator.RegisterId(id))
                    {
                        id = _objectIdGenerator.GenerateId();
                    }

                    return id;
                }
            }

            return _objectIdGenerator.GenerateId();
        }

        private IEnumerable<IParameter> GetInstanceProperties(
            ModelItem modelItem, IObject assembleType, string handle)
        {
            // Filtered properties are adjusted first, then the identity properties are appended.
            // These carry the handle, layer, document, file name and the "PDS" source tag.
            List<IParameter> parameters = TransformProperties(PropertyFactory.GetAllProperties(
                modelItem, InstancePropertyFilters().ToList())).ToList();
            string layername = GetLayerName(modelItem);
            parameters.AddRange(PropertyFactory.GetIdentityProperties(
                handle, layername, SourceDocumentId, SourceFileName, "PDS", string.Empty, assembleType));
            return parameters;
        }

        // work around -- piping lengths are strings like: "15.2534843645 \"", try to convert to numbers as placeholder...there may be other unit discrepancies
        private IEnumerable<IParameter> TransformProperties(IEnumerable<IParameter> allProperties)
        {
            foreach (var prop in allProperties)
            {
                if (prop.Name == "Pipe Length")
                {
                    string value = prop.Value as string;
                    // "15.25 \"" loses its last two characters and parses to 15.25. That value is
                    // yielded as a real "Length" in inches under "Dimensions", replacing Pipe
                    // Length. Any other form passes through unchanged.
                    if (value != null && value.EndsWith(" \"") && double.TryParse(value.Substring(0, value.Length - 2), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double num))
                    {
                        // remove quote and try to parse 
                        yield return new EditableParameter("Length", num, ParameterType.Real, "Inch", "Dimensions");
                    }
                    else
                    {
                        yield return prop;
                    }
                }
                else
                {
                    yield return prop;
                }
            }
        }


        // properties to exclude from instances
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
            // Returns null when the item has no PDS category or no marker property matches.
            var pdsProperty = modelItem.PropertyCategories.FindCategoryByDisplayName("PDS Component Data");
            // property category matching avoids translation issues
            if (pdsProperty != null)
            {
                // The checks run in order, so an item with "3D-OE" is Piping even if it also has
                // equipment or member properties.
                if (pdsProperty.Properties.FindPropertyByDisplayName("3D-OE") != null)
                {
                    // piping
                    return "Piping";
                }

                // Both capitalizations are checked because the lookup uses exact display names.
                if (pdsProperty.Properties.FindPropertyByDisplayName("Equip No") != null || pdsProperty.Properties.FindPropertyByDisplayName("Equip no") != null)
                {
                    // equipment
                    return "Equipment";
                }

                if (pdsProperty.Properties.FindPropertyByDisplayName("Member No") != null || pdsProperty.Properties.FindPropertyByDisplayName("Member no") != null || pdsProperty.Properties.FindPropertyByDisplayName("Section") != null)
                {
                    // structural
                    return "Structural";
                }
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
                    // Only Piping items with a Pipe Length share the "Pipe" type. Every other
                    // Piping item shares "Pipe Component".
                    if (modelItem.GetPropertyValueString("PDS Component Data", "Pipe Length") != null)
                    {
                        // regular pipe
                        return "Pipe";
                    }
                    else
                    {
                        // some fittings - flanges, valves, don't have information that can define a type
                        return "Pipe Component";
                    }

                case "Structural":
                    // steel
                    return modelItem.GetPropertyValueString("PDS Component Data", "Section");

                // Equipment, unrecognized items and a null category all return null, so Objects
                // yields no type for them.
                default:
                    // equipment often doesn't have a specification, and therefore not enough information to define a type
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
                    // For example, a member with no Member No but Section "W12x26" is named
                    // "W12x26".
                    return modelItem.GetPropertyValueString("PDS Component Data", "Member No") 
                        ?? modelItem.GetPropertyValueString("PDS Component Data", "Section"); // if member no is missing, use the section

                // Piping and unrecognized items get a null instance name.
                default:
                    // piping doesn't seem to have instance id
                    return null;
            }
        }

    }
}
