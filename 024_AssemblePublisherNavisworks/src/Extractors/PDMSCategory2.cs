/*
 * Turns each model item of one PDMS category into an instance object. Each instance takes a fresh
 * id from the instance generator and a fresh geometry id, and both generators are shared with the
 * sibling categories of the same source file. Parameters combine the item's filtered properties,
 * with text pipe lengths turned into numbers, plus a name, the ancestor chain, identity properties
 * and the parts of a slash-separated name. Geometry is extracted lazily, only when a consumer
 * reads the mesh.
 */
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Geometry;
using Assemble.Public.Data.Projects;
using Assemble.Publisher.Common.Publishing;
using Assemble.Publisher.Common.ViewModels;
using Autodesk.Navisworks.Api;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media.Media3D;

namespace Assemble.Publisher.Navisworks.Extractors;

internal class PDMSCategory2 : NavisworksCategory
{
    private readonly IEnumerable<ModelItem> _categoryModelItems;
    private readonly IdGenerator _instanceIdGenerator;
    private readonly IdGenerator _geometryIdGenerator;

    public PDMSCategory2(string name, IEnumerable<ModelItem> categoryModelItems, NavisworksPropertyFactory propertyFactory, IdGenerator instanceIdGenerator, IdGenerator geometryIdGenerator)
    {
        Name = name;
        PropertyFactory = propertyFactory;
        // The items are copied into a list once, so the count and every enumeration see the same
        // set.
        _categoryModelItems = categoryModelItems.ToList();
        _instanceIdGenerator = instanceIdGenerator;
        _geometryIdGenerator = geometryIdGenerator;
    }

    public override int GetObjectCount(bool excludeHidden)
    {
        return _categoryModelItems.Count();
    }

    public override IEnumerable<IObject> Objects
    {
        get
        {
            // Objects are built as the sequence is enumerated, so each enumeration draws new
            // instance and geometry ids.
            foreach (var modelItem in _categoryModelItems)
            {
                var assembleInstance = CreateAssembleInstance(modelItem);

                if (assembleInstance != null)
                    yield return assembleInstance;
            }
        }
    }

    private IObject CreateAssembleInstance(ModelItem modelItem)
    {
        var instanceId = GetInstanceId(modelItem);
        // The handle is the id in uppercase hex, so 1048576 becomes 100000.
        var handle = $"{instanceId:X}";
        // A non-blank PDMS reference number read from the item becomes the unique id; otherwise
        // the handle is used.
        var uniqueId = modelItem.GetPropertyValueString("lcldrvm_props", "lcldrvm_prop_refno");
        var modelMatrix = ModelTransform;
        // The model transform is scaled uniformly by Scale before it is stored as the geometry
        // transform.
        modelMatrix.Scale(new System.Windows.Media.Media3D.Vector3D(Scale, Scale, Scale));
        return new Document.NavisworksObject
        {
            Id = instanceId,
            UniqueId = string.IsNullOrWhiteSpace(uniqueId) ? handle : uniqueId,
            Name = GetInstanceName(modelItem),
            IsType = false,
            TypeId = 0,
            TypeParameterNames = Array.Empty<string>(),
            Parameters = GetInstanceProperties(modelItem, handle),
            SourceDocumentId = SourceDocumentId,
            GeometryId = _geometryIdGenerator.GenerateId(),
            GeometryTransform = modelMatrix,
            Geometry = new Lazy<Mesh>(() => GeometryExtractor?.GetGeometry(modelItem.GetGeometry3D(), modelItem.Transform.ToMatrix3D(), false, OffsetX, OffsetY, OffsetZ, false, 1))
        };
    }

    private long GetInstanceId(ModelItem modelItem)
    {
        return _instanceIdGenerator.GenerateId();
    }

    private IEnumerable<Domain.Interfaces.IParameter> GetInstanceProperties(ModelItem modelItem, string handle)
    {
        var properties = TransformProperties(PropertyFactory.GetAllProperties(modelItem, InstancePropertyFilters().ToList())).ToList();

        // For anything but a group (compared case-insensitively), the name, hierarchy, layer and
        // slash parts below come from the parent instead of the item itself.
        if(!modelItem.ClassDisplayName.Equals("group", StringComparison.OrdinalIgnoreCase))
        {
            modelItem = modelItem.Parent;
        }
        properties.Add(new EditableParameter("Name", modelItem.DisplayName, Domain.Interfaces.ParameterType.Text, "", "Identity Data"));

        var hierarchy = new List<string>();
        var current = modelItem;
        // Parents are collected upward until the top is reached or the parent's class is exactly
        // File, then reversed so Hierarchy 1 is the outermost: File > Site > Zone > item gives
        // Hierarchy 1 = Site and Hierarchy 2 = Zone.
        while (current.Parent != null && current.Parent.ClassDisplayName != "File")
        {
            hierarchy.Add(current.Parent.DisplayName);
            current = current.Parent;
        }

        string hierarchyName = "Hierarchy ";
        int hierarchyNumber = 1;

        hierarchy.Reverse();
        foreach(var parentName in hierarchy)
        {
            properties.Add(new EditableParameter(hierarchyName + hierarchyNumber, parentName, Domain.Interfaces.ParameterType.Text, "", "Identity Data"));
            hierarchyNumber++;
        }

        var layerName = GetLayerName(modelItem);
        properties.AddRange(PropertyFactory.GetIdentityProperties(handle, layerName, SourceDocumentId, SourceFileName, "PDMS", "", null));

        // A name like /SITE/ZONE loses its leading slashes and splits into Property 1 = SITE and
        // Property 2 = ZONE; a name with only one part adds nothing.
        var propertyValues = modelItem.DisplayName.TrimStart('/').Split('/');

        if (propertyValues.Length > 1)
        {
            string propertyName = "Property ";
            int propertyNumber = 1;

            foreach(var value in propertyValues)
            {
                properties.Add(new EditableParameter(propertyName + propertyNumber, value, Domain.Interfaces.ParameterType.Text, "", "Identity Data"));
                propertyNumber++;
            }
        }
        
        return properties;
    }

    private IEnumerable<Domain.Interfaces.IParameter> TransformProperties(IEnumerable<Domain.Interfaces.IParameter> allProperties)
    {
        foreach (var property in allProperties)
        {
            if (property.Name == "Pipe Length")
            {
                // Only a text value ending in a space and a double quote is converted. For
                // example, 1,234.5 followed by those two characters is trimmed and parsed
                // invariantly, with thousands separators allowed, to 1234.5, which is emitted as
                // Length in inches under Dimensions. Anything else, including unparsable text,
                // passes through unchanged.
                if (property.Value is string pipeLengthText && pipeLengthText.EndsWith(" \"") && double.TryParse(pipeLengthText.Substring(0, pipeLengthText.Length - 2), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var pipeLengthNumber))
                {
                    yield return new EditableParameter("Length", pipeLengthNumber, Domain.Interfaces.ParameterType.Double, "Inch", "Dimensions");
                }
                else
                {
                    yield return property;
                }
            }
            else
            {
                yield return property;
            }
        }
    }

    /// <summary>
    /// These property categories are left out of the instance parameters.
    /// </summary>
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
