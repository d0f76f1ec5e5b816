/*
 * Turns the model items of one PDMS category into instance objects, one per item, built lazily as
 * Objects is enumerated. Each instance takes a fresh id from the shared instance generator and a
 * fresh geometry id from the geometry generator. It gathers filtered Navisworks properties plus
 * hierarchy, identity and path-segment properties, and defers mesh extraction until its Geometry
 * is read. No type objects are produced, and every instance has TypeId 0.
 */
namespace Assemble.Publisher.Navisworks.Extractors
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Assemble.Domain.Interfaces;
    using Assemble.Publisher.Common.Publishing;
    using Assemble.Publisher.Navisworks.Document;
    using Assemble.Wcf.Contracts.Interfaces;
    using Autodesk.Navisworks.Api;
    using System.Windows.Media;
    using System.Windows.Media.Media3D;
    using ModelItem = Autodesk.Navisworks.Api.ModelItem;
    using Matrix3D = System.Windows.Media.Media3D.Matrix3D;

    internal class PDMSCategory2 : NavisworksCategory
    {
        private readonly IEnumerable<ModelItem> _categoryModelItems;
        private readonly IdGenerator _instanceIdGenerator;
        private readonly IdGenerator _geometryIdGenerator;

        public PDMSCategory2(string name, IEnumerable<ModelItem> categoryModelItems, NavisworksPropertyFactory propertyFactory, IdGenerator instanceIdGenerator, IdGenerator geometryIdGenerator)
        {
            Name = name;
            PropertyFactory = propertyFactory;
            _categoryModelItems = categoryModelItems.ToList();
            _instanceIdGenerator = instanceIdGenerator;
            _geometryIdGenerator = geometryIdGenerator;
        }

        /// <summary>
        /// Ignores excludeHidden and returns the count of the stored items; PDMSSourceFile2 drops
        /// hidden items when it builds that list.
        /// </summary>
        public override int GetObjectCount(bool excludeHidden)
        {
            return _categoryModelItems.Count();
        }

        public override IEnumerable<IObject> Objects
        {
            get
            {
                // Each enumeration creates new objects with newly generated ids, so enumerating
                // twice gives different ids for the same items.
                foreach (ModelItem modelItem in _categoryModelItems)
                {
                    IObject assembleInstance = CreateAssembleInstance(modelItem);
                    if (assembleInstance != null)
                        yield return assembleInstance;
                }
            }
        }

        private IObject CreateAssembleInstance(ModelItem modelItem)
        {
            var id = GetInstanceId(modelItem);
            // Hex form of the generated id: for example, the first id 0x100000 becomes "100000".
            // It is the fallback UniqueId and is always the identity handle.
            string uniqueId = $"{id:X}";
            // The PDMS reference number takes precedence as UniqueId whenever it is present and
            // non-empty.
            var uniqueid = modelItem.GetPropertyValueString("lcldrvm_props", "lcldrvm_prop_refno");
            var transform = ModelTransform;
            transform.Scale(new System.Windows.Media.Media3D.Vector3D(Scale, Scale, Scale));
            // Geometry is a Lazy, so GetGeometry runs only when Value is first read, and the value
            // is null if no GeometryExtractor is set.
            return new NavisworksObject
            {
                Id = id,
                UniqueId = String.IsNullOrEmpty(uniqueid) ? uniqueId : uniqueid,
                Name = GetInstanceName(modelItem),
                IsType = false,
                TypeId = 0,
                TypeParameterNames = new List<string>(), //Empty type parameters
                Parameters = GetInstanceProperties(modelItem, uniqueId),
                SourceDocumentId = SourceDocumentId,

                GeometryId = _geometryIdGenerator.GenerateId(),
                GeometryTransform = transform,
                Geometry = new Lazy<Public.Data.Geometry.Mesh>(() => GeometryExtractor?.GetGeometry(modelItem.GetGeometry3D(),
                    modelItem.Transform.ToMatrix3D(),
                    isRhino: false,
                    OffsetX,OffsetY,OffsetZ)),
            };
        }

        private long GetInstanceId(ModelItem modelItem)
        {
            return _instanceIdGenerator.GenerateId();
        }

        private IEnumerable<IParameter> GetInstanceProperties(ModelItem modelItem, string handle)
        {
            // These properties come from the item itself, before modelItem may be replaced by its
            // parent below.
            var properties = TransformProperties(PropertyFactory.GetAllProperties(modelItem, InstancePropertyFilters().ToList())).ToList();

            // if GetItem is a not a group get the children parent
            if(modelItem.ClassDisplayName.Equals("group", StringComparison.OrdinalIgnoreCase)==false)
                modelItem = modelItem.Parent;
            // From here on modelItem is the group, or the parent of a non-group item, so Name, the
            // hierarchy, the layer and the path segments all describe that node.
            properties.Add(new EditableParameter("Name", modelItem.DisplayName, ParameterType.Text, "", "Identity Data"));

            //Gather hierarchical properties
            var propertyNames = new List<string>();
            ModelItem current = modelItem;
            // Walks up until the parent is missing or is the File node, so the File node and
            // anything above it are left out. For example, File > A > B > item collects B and then
            // A; after Reverse, Hierarchy 1 is A and Hierarchy 2 is B.
            while (current.Parent?.ClassDisplayName != "File" && current.Parent != null)
            {
                propertyNames.Add(current.Parent.DisplayName);
                current = current.Parent;
            }

            string lPrefix = "Hierarchy ";
            int lIndex = 1;
            propertyNames.Reverse();
            foreach (var property in propertyNames)
            {
                properties.Add(new EditableParameter(lPrefix + lIndex, property, ParameterType.Text, "", "Identity Data"));
                lIndex++;
            }

            //Add Identity Data
            var layer = GetLayerName(modelItem);
            // The identity properties receive the layer name and the hex handle, not the PDMS
            // reference number.
            properties.AddRange(PropertyFactory.GetIdentityProperties(handle, layer, SourceDocumentId, SourceFileName, "PDMS"));

            //Split the DisplayName by '/' 
            var splitNames = modelItem.DisplayName.TrimStart('/').Split('/');

            // Only names with at least two segments are split. For example, "/SITE/ZONE/PIPE"
            // gives Property 1 to 3 as SITE, ZONE and PIPE, while "PIPE" adds nothing.
            if (splitNames.Length > 1)
            {
                lPrefix = "Property ";
                lIndex = 1;
                foreach (var splitName in splitNames)
                {
                    properties.Add(new EditableParameter(lPrefix +  lIndex, splitName, ParameterType.Text, "", "Identity Data"));
                    lIndex++;
                }
            }

            return properties;
        }

        private IEnumerable<IParameter> TransformProperties(IEnumerable<IParameter> allProperties)
        {
            foreach (var iParameter in allProperties)
            {
                //Switch the values based on the Name.
                //Pipe Length has units issues 7639.938 " not allowed so we split and duplicate the value
                if (iParameter.Name == "Pipe Length")
                {
                    var v = iParameter.Value as string;
                    // Strips the trailing space and inch mark and parses the rest with invariant
                    // culture, so "7639.938 \"" gives 7639.938. On success only the new Length
                    // parameter is yielded and the original is dropped; otherwise the original
                    // passes through unchanged.
                    if (v != null && v.EndsWith(" \"") && double.TryParse(v.Substring(0, v.Length - 2), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var size))
                    {
                        yield return new EditableParameter("Length", size, ParameterType.Number, "Inch", "Dimensions");
                    }
                    else
                    {
                        yield return iParameter;
                    }
                }
                else
                {
                    yield return iParameter;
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
            yield return PropertyFilter.ExludeCategory("TimeLiner");
        }

        public string GetInstanceName(ModelItem modelItem)
        {
            return modelItem.GetItemName();
        }
    }
}
