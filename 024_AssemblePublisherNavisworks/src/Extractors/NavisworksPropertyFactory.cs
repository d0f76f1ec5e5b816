/*
 * Turns Navisworks property data on model items into EditableParameter lists for publishing.
 * GetAllProperties walks an item's categories and applies any PropertyFilter. GetProperties
 * converts each DataProperty through GetProperty, renames reserved names and stamps the category
 * display name as the source group. GetProperty maps each variant type to a parameter type and
 * scales numeric values by propertyScale, taking unit labels from the Units property, so Units
 * should be set before unit-bearing values are read. GetIdentityProperties builds a fixed identity
 * group, and GetOverrideCatProperties gathers override-category values across a subtree and drops
 * duplicates.
 */
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Domain.Interfaces;
using Assemble.Publisher.Common;
using Assemble.Publisher.Common.Publishing;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;

namespace Assemble.Publisher.Navisworks.Extractors
{
    public class NavisworksPropertyFactory
    {
        /// <summary>
        /// Source group for identity parameters; "Unique Type Id" is built without this argument.
        /// </summary>
        public const string identityGroup = "Identity Data";

        /// <summary>
        /// Checked against the lowercased name, so "PK" or "Category Name" are wrapped in double
        /// underscores, e.g. "PK" becomes "__PK__".
        /// </summary>
        private List<string> _restrictedParamNames = new List<string> { "category name", "pk" };

        /// <summary>
        /// Drives the length, area and volume labels; any value outside the cases in GetLengthUnit
        /// gives an empty length label.
        /// </summary>
        public Units Units { get; set; }

        /// <summary>
        /// Returns properties all properties from a List of PropertyCategory
        /// </summary>
        public IEnumerable<IParameter> GetAllProperties(ModelItem modelItem,
            IEnumerable<PropertyFilter> filters = null, double propertyScale = 1)
        {
            // This is an iterator, so nothing is read from the model until the caller enumerates
            // the result.
            foreach (var propertyCategory in modelItem.PropertyCategories)
            {
                // Filters match the category display name exactly and case-sensitively, and the
                // first match wins; a category with no filter is included with no exclusions.
                var propFilter = filters?.FirstOrDefault(f => f.Category == propertyCategory.DisplayName);
                if (propFilter != null && !propFilter.IncludeCategory)
                {
                    // Even when the category is excluded, an "item" category (any casing) still
                    // yields its GUID.
                    if (propertyCategory.DisplayName.ToLowerInvariant().Equals("item"))
                    {
                        // GetPropertyString returns an empty string when the category or property
                        // is missing, which the whitespace check then rejects.
                        var guid = GetPropertyString(modelItem, propertyCategory.DisplayName, "GUID");
                        if (!string.IsNullOrWhiteSpace(guid))
                        {
                            // The GUID parameter is grouped under "IFC" rather than under the
                            // category name.
                            yield return new EditableParameter("GUID", guid, ParameterType.Text, "", "IFC");
                        }
                    }
                    continue;
                }
                
                
                var categoryProperties = GetProperties(propertyCategory, propFilter?.PropertiesToExclude, propertyScale);
                foreach (var property in categoryProperties)
                    yield return property;
            }
        }

        /// <summary>
        /// Collects properties from the override category on the item and on all of its
        /// descendants. A name that already appeared is added again only when no kept parameter
        /// has that name in the same group.
        /// </summary>
        public IEnumerable<IParameter> GetOverrideCatProperties(ModelItem modelItem)
        {
            List<IParameter> overrideProperties = new List<IParameter>();
            // DescendantsAndSelf includes the item itself, so its own overrides come first.
            foreach (var Element in modelItem.DescendantsAndSelf)
            {
                foreach (var propertyCategory in Element.PropertyCategories)
                {
                    // Matches the internal category name case-insensitively, not the display name;
                    // values are read unscaled.
                    if (propertyCategory.Name.Equals("lcoapropoverridecat", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var categoryProperties = GetProperties(propertyCategory, null);
                        foreach (var property in categoryProperties)
                        {
                            overrideProperties.Add(property);
                        }
                    }
                }
            }
            List<IParameter> filteredOverrideProperties = new List<IParameter>();
            // Every entry was produced by GetProperties, which only creates EditableParameter, so
            // the cast holds.
            foreach (EditableParameter parameter in overrideProperties)
            {
                // Entries with a blank name or source group are dropped; the group is the category
                // display name, so it is blank only when that is blank.
                if (!string.IsNullOrWhiteSpace(parameter.Name) && !string.IsNullOrWhiteSpace(parameter.SourceParameterGroup))
                {
                    // Names compare case-sensitively. For example, a second "Cost" in group "A"
                    // after a kept "Cost" in "A" is dropped, but a "Cost" in group "B" is kept.
                    if (filteredOverrideProperties.Where(c => c.Name.Equals(parameter.Name)).Any())
                    {
                        if (!filteredOverrideProperties.Where(x => x.Name.Equals(parameter.Name) && x.SourceParameterGroup.Equals(parameter.SourceParameterGroup)).Any())
                        {
                            filteredOverrideProperties.Add(parameter);
                        }
                    }
                    else
                    {
                        filteredOverrideProperties.Add(parameter);
                    }
                }
            }
            return filteredOverrideProperties;
        }



        /// <summary>
        /// Returns a single value property as a string
        /// </summary>
        public string GetPropertyString(ModelItem modelItem, string propertyCategory, string propertyName)
        {
            // Looks up by the logical name first, then falls back to the display name.
            var category = modelItem.PropertyCategories.FindCategoryByName(propertyCategory);

            if (category == null)
                category = modelItem.PropertyCategories.FindCategoryByDisplayName(propertyCategory);

            if (category != null)
            {
                foreach (DataProperty item in category.Properties)
                {
                    // Converted with scale 1 and compared by display name, case-sensitively; the
                    // first match returns the value's ToString, so a DateTime comes back as its
                    // tick count.
                    var property = GetProperty(item);
                    if (property.Name.Equals(propertyName))
                        return property.Value.ToString();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns properties from a PropertyCategory with the logical name
        /// </summary>
        public IEnumerable<IParameter> GetProperties(ModelItem modelItem, string propertyCategoryName,
            IEnumerable<string> propsToExclude = null, double propertyScale = 1)
        {
            var properties = new List<IParameter>();

            foreach (PropertyCategory category in modelItem.PropertyCategories)
            {
                // Every category whose name or display name matches contributes, so the results of
                // several matching categories are concatenated.
                if (category.Name == propertyCategoryName || category.DisplayName == propertyCategoryName)
                {
                    properties.AddRange(GetProperties(category, propsToExclude, propertyScale));
                }
            }

            return properties;
        }

        /// <summary>
        /// Returns all Properties
        /// </summary>
        public IEnumerable<IParameter> GetProperties(PropertyCategory propCategory,
            IEnumerable<string> propsToExclude = null, double propertyScale = 1)
        {
            var properties = new List<IParameter>();

            // A null category yields an empty list.
            if (propCategory != null)
            {
                foreach (DataProperty propertyItem in propCategory.Properties)
                {
                    // Exclusions compare the property display name exactly; a null exclusion list
                    // makes the test false, so every property is kept.
                    if (propsToExclude?.Any(p 
                        => propertyItem.DisplayName.Equals(p)) != true)
                    {
                        var property = GetProperty(propertyItem, propertyScale);
                        if (_restrictedParamNames.Contains(property.Name.ToLowerInvariant()))
                        {
                            property.Name = "__" + property.Name + "__";
                        }

                        // The source group set here is what GetOverrideCatProperties uses to tell
                        // duplicates apart.
                        property.SourceParameterGroup = propCategory.DisplayName;
                        properties.Add(property);
                    }
                }
            }

            return properties;
        }

        public IEnumerable<IParameter> GetIdentityProperties(string handle, string layerName,
            long sourceDocumentId, string sourceFileName, string originalFileType, string instanceName = "",IObject assembleType = null)
        {
            var properties = new List<IParameter>();

            properties.Add(new EditableParameter("File Name", sourceFileName, ParameterType.Text, "", identityGroup));
            properties.Add(new EditableParameter("Source Document Id", sourceDocumentId, ParameterType.Long, "", identityGroup));
            properties.Add(new EditableParameter("Original File Type", originalFileType, ParameterType.Text, "", identityGroup));
            // Handle and layer are skipped when null or empty.
            if (handle != null && handle != string.Empty)
            {
                properties.Add(new EditableParameter("Handle", handle, ParameterType.Text, "", identityGroup));
            }
            if (layerName != null && layerName != string.Empty)
            {
                properties.Add(new EditableParameter("Layer", layerName, ParameterType.Text, "", identityGroup));
            }
            // With the default empty instanceName no "Name" parameter is added.
            if (instanceName != string.Empty)
            {
                properties.Add(new EditableParameter("Name", instanceName, ParameterType.Text, "", identityGroup));
            }
            if (assembleType != null)
            {
                properties.Add(new EditableParameter("Type Name", assembleType.Name, ParameterType.Text, "", identityGroup));
                properties.Add(new EditableParameter("Unique Type Id", assembleType.Id, ParameterType.Text, ""));
            }

            return properties;
        }

        /// <summary>
        /// propertyScale applies to plain doubles and lengths; areas and volumes are scaled by its
        /// square and cube, and their unit label follows Units.
        /// </summary>
        public EditableParameter GetProperty(DataProperty dataProperty, double propertyScale = 1)
        {
            var name = dataProperty.DisplayName;
            var value = dataProperty.Value;
            EditableParameter parameter;
            double v = 0;
            switch (value.DataType)
            {
                case VariantDataType.Double:
                    v = value.ToDouble();
                    // Infinite values become 0 before scaling. For example, 2.5 with propertyScale
                    // 1000 gives 2500.
                    if (double.IsInfinity(v)) v = 0;
                    v *= propertyScale;
                    parameter = new EditableParameter(name, v, ParameterType.Number);
                    break;
                case VariantDataType.Int32:
                    parameter = new EditableParameter(name, value.ToInt32(), ParameterType.Integer);
                    break;
                case VariantDataType.Boolean:
                    parameter = new EditableParameter(name, value.ToBoolean(), ParameterType.YesNo);
                    break;
                case VariantDataType.DisplayString:
                    parameter = new EditableParameter(name, value.ToDisplayString(), ParameterType.Text);
                    break;
                case VariantDataType.IdentifierString:
                    parameter = new EditableParameter(name, value.ToDisplayString(), ParameterType.Text);
                    break;
                case VariantDataType.Point3D:
                    parameter = new EditableParameter(name, value.ToString(), ParameterType.Text);
                    break;
                case VariantDataType.DateTime:
                    var time = value.ToDateTime();
                    // Dates are stored as a tick count with Long type, not as text.
                    parameter = new EditableParameter(name, time.Ticks, ParameterType.Long);
                    break;
                case VariantDataType.NamedConstant:
                    var nConst = value.ToNamedConstant();
                    // Keeps the text between the first and last double quote. For example, Type
                    // "Wall" gives start 5+1=6 and end 10, so Substring(6,4) returns Wall. With no
                    // quote, start becomes 0, and with a single quote end is less than start, so
                    // the full display name is kept in both cases.
                    int start = nConst.DisplayName.IndexOf('"');
                    int end = nConst.DisplayName.LastIndexOf('"');
                    start++;
                    var con = value.ToNamedConstant().DisplayName;
                    if (start > 0 && end > start)
                        con = nConst.DisplayName.Substring(start, end - start);
                    parameter = new EditableParameter(name, con, ParameterType.Text);
                    break;
                case VariantDataType.Point2D:
                    parameter = new EditableParameter(name, value.ToString(), ParameterType.Text);
                    break;
                case VariantDataType.DoubleLength:
                    v = value.ToDoubleLength();
                    if (double.IsInfinity(v)) v = 0;
                    v *= propertyScale;
                    parameter = new EditableParameter(name, v, ParameterType.Number, GetLengthUnit());
                    break;
                case VariantDataType.DoubleAngle:
                    // Angles are never scaled and are always labelled radians.
                    parameter = new EditableParameter(name, value.ToDoubleAngle(), ParameterType.Number, "Radians");
                    break;
                case VariantDataType.DoubleArea:
                    // Areas scale by the square of propertyScale, e.g. 0.001 gives a factor of
                    // 1e-6; volumes use the cube.
                    parameter = new EditableParameter(name, value.ToDoubleArea() * propertyScale * propertyScale, ParameterType.Number, GetAreaUnit());
                    break;
                case VariantDataType.DoubleVolume:
                    parameter = new EditableParameter(name, value.ToDoubleVolume() * propertyScale * propertyScale * propertyScale, ParameterType.Number, GetVolumeUnit());
                    break;
                default:
                    // Any other variant type falls back to its ToString as text.
                    parameter = new EditableParameter(name, value.ToString(), ParameterType.Text);
                    break;
            }

            return parameter;
        }

        private string GetLengthUnit()
        {
            switch (Units)
            {
                case Units.Meters:
                case Units.Centimeters:
                case Units.Millimeters:
                case Units.Yards:
                case Units.Kilometers:
                case Units.Miles:
                case Units.Micrometers:
                    // Drops the trailing "s" from the enum name, e.g. Meters becomes "Meter" and
                    // Micrometers becomes "Micrometer".
                    return Units.ToString().TrimEnd('s');
                case Units.Feet:
                    return "Foot";
                case Units.Inches:
                    return "Inch";
                case Units.Mils:
                    return "Mil";
                case Units.Microinches:
                    return "Microinch";
                // An empty length label makes the area and volume labels "Square " and "Cubic ".
                default:
                    return "";
            }
        }

        private string GetAreaUnit()
        {
            // For example, Feet gives "Square Foot".
            return "Square " + GetLengthUnit();
        }

        private string GetVolumeUnit()
        {
            return "Cubic " + GetLengthUnit();
        }
    }

    /// <summary>
    /// Used by GetAllProperties, where Category is matched against a category's display name.
    /// </summary>
    public class PropertyFilter
    {
        public string Category { get; set; }
        public IEnumerable<string> PropertiesToExclude { get; set; }

        /// <summary>
        /// Builds a filter that drops the whole category, apart from the GUID kept for an "item"
        /// category.
        /// </summary>
        public static PropertyFilter ExludeCategory(string categoryName)
        {
            return new PropertyFilter
            {
                Category = categoryName,
                IncludeCategory = false
            };
        }

        /// <summary>
        /// Defaults to true, so a filter that sets only PropertiesToExclude keeps the category and
        /// removes only the listed properties.
        /// </summary>
        public bool IncludeCategory { get; set; } = true;
    }
}
