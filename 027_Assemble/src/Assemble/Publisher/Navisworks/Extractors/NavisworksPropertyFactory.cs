/*
 * Converts Navisworks model-item property data into Assemble parameters (EditableParameter) for
 * publishing. GetProperty maps one DataProperty's variant type to a parameter type, value and unit
 * label. The category-level GetProperties builds on it: it drops excluded names, wraps restricted
 * names and tags each parameter with its category's display name. GetAllProperties,
 * GetOverrideCatProperties and GetPropertyString then work across categories, descendants or a
 * single named value. GetIdentityProperties builds parameters from caller-supplied values rather
 * than model data. Length, area and volume labels depend on whatever Units holds when a property
 * is read, so callers set it first.
 */
using System.Collections.Generic;
using System.Linq;
using Assemble.Domain.Interfaces;
using Assemble.Publisher.Common.Publishing;
using Assemble.Wcf.Contracts.Interfaces;
using AN = Autodesk.Navisworks.Api;

namespace Assemble.Publisher.Navisworks.Extractors
{
    /// <summary>
    /// Creates Assemble properties from Navisworks properties.
    /// </summary>
    public class NavisworksPropertyFactory
    {
        /// <summary>
        /// Entries are compared against the lowercased property name, so they must stay lowercase;
        /// a property shown as "PK" or "Category Name" matches and gets renamed.
        /// </summary>
        private List<string> _restrictedParamNames = new List<string>() { "category name", "pk" };

        #region Public Properties

        /// <summary>
        /// Group name that GetIdentityProperties attaches to most of the identity parameters it
        /// builds.
        /// </summary>
        public const string identityGroup = "Identity Data";

        /// <summary>
        /// Read by GetLengthUnit on every length, area or volume property, so changing it affects
        /// only properties converted afterwards.
        /// </summary>
        public AN.Units Units { get; set; }

        /// <summary>
        /// Lazy iterator, so nothing is read until the caller enumerates. A category is matched to
        /// the first filter whose Category equals its DisplayName exactly. With null filters, or no
        /// matching filter, every category is included with no property exclusions.
        /// </summary>
        public IEnumerable<IParameter> GetAllProperties(AN.ModelItem modelItem, IEnumerable<PropertyFilter> filters = null)
        {
            //Get All Property Categories for the model Item

            foreach (AN.PropertyCategory propertyCategory in modelItem.PropertyCategories)
            {
                //Filter out excluded categories.
                PropertyFilter filter = filters?.FirstOrDefault(f => f.Category == propertyCategory.DisplayName);
                if (filter == null || filter.IncludeCategory)
                {
                    foreach (var property in GetProperties(propertyCategory, filter?.PropertiesToExclude))
                    {
                        yield return property;
                    }
                }
            }
        }
        /// <summary>
        /// Collects the properties in every category whose internal Name is "lcoapropoverridecat"
        /// (any case), on the item and all its descendants, then removes duplicates. Only the first
        /// occurrence of each Name and SourceParameterGroup pair is kept. For example, "Status" in
        /// group "Custom" on two descendants gives one parameter, but "Status" in "Custom" and in
        /// "Other" gives two.
        /// </summary>
        public IEnumerable<IParameter> GetOverrideCatProperties(AN.ModelItem modelItem)
        {
            //Loop through All Descendants
            List<IParameter> collectedParameters = new List<IParameter>();
            void LoopProps(AN.ModelItem item)
            {
                foreach (AN.PropertyCategory pc in item.PropertyCategories)
                {
                    if (pc.Name.Equals("lcoapropoverridecat", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        foreach (var param in GetProperties(pc))
                        {
                            collectedParameters.Add(param);
                        }
                    }
                }
            }

            foreach (AN.ModelItem descendant in modelItem.DescendantsAndSelf)
            {
                LoopProps(descendant);
            }

            //Get the override Prop collection (SourceParameterGroup):

            List<IParameter> finalParameters = new List<IParameter>();
            // The cast holds because the category overload of GetProperties only adds objects
            // created by GetProperty, which are EditableParameter instances.
            foreach (EditableParameter parameter in collectedParameters)
            {
                // Parameters with an empty name or group are dropped, since the name-and-group
                // pair is the de-duplication key.
                if (string.IsNullOrEmpty(parameter.Name) || string.IsNullOrEmpty(parameter.SourceParameterGroup))
                {
                    continue;
                }
                // Both branches reduce to one rule: add the parameter unless one with the same
                // name and the same group is already present.
                if (finalParameters.Where(c => c.Name.Equals(parameter.Name)).Any())
                {
                    if (!finalParameters.Where(x => x.Name.Equals(parameter.Name) && x.SourceParameterGroup.Equals(parameter.SourceParameterGroup)).Any())
                    {
                        finalParameters.Add(parameter);
                    }
                }
                else
                {
                    finalParameters.Add(parameter);
                }
            }

            return finalParameters;
        }

        /// <summary>
        /// Finds the category by internal name first, then by display name. It returns the first
        /// property whose display name matches exactly, as a string, or an empty string when the
        /// category or property is missing. Values go through GetProperty, so a DateTime comes back
        /// as its tick count and a named constant as its quoted text.
        /// </summary>
        public string GetPropertyString(AN.ModelItem modelItem, string propertyCategory, string propertyName)
        {
            var propCategory = modelItem.PropertyCategories.FindCategoryByName(propertyCategory) ??
                               modelItem.PropertyCategories.FindCategoryByDisplayName(propertyCategory);

            if (propCategory != null)
            {
                foreach (var propertyItem in propCategory.Properties)
                {
                    var property = GetProperty(propertyItem);
                    // Compares against the unrenamed display name, because GetProperty does not
                    // apply the restricted-name wrapping.
                    if (property.Name.Equals(propertyName))
                    {
                        return property.Value.ToString();
                    }
                }
            }

            return string.Empty;
        }
        /// <summary>
        /// Uses the same name-then-display-name lookup as GetPropertyString. If neither matches,
        /// the null category makes the overload return an empty list.
        /// </summary>
        public IEnumerable<IParameter> GetProperties(AN.ModelItem modelItem, string propertyCategory, IEnumerable<string> propsToExclude = null)
        {
            var propCategory = modelItem.PropertyCategories.FindCategoryByName(propertyCategory);
            if (propCategory == null)
            {
                propCategory = modelItem.PropertyCategories.FindCategoryByDisplayName(propertyCategory);
            }
            return GetProperties(propCategory, propsToExclude);
        }

        public IEnumerable<IParameter> GetProperties(AN.PropertyCategory propCategory, IEnumerable<string> propsToExclude = null)
        {
            // Builds the result eagerly, unlike GetAllProperties, so it can be enumerated
            // repeatedly.
            List<IParameter> properties = new List<IParameter>();

            if (propCategory != null)
            {

                foreach (var propertyItem in propCategory.Properties)
                {
                    //Also, filter out any properties we've been asked to........
                    if (propsToExclude?.Any(p => propertyItem.DisplayName.Equals(p)) == true)
                    {
                        continue;
                    }

                    var property = GetProperty(propertyItem);

                    // For example, "Pk" lowercases to "pk" and becomes "__Pk__", keeping the
                    // original casing inside the underscores.
                    if (_restrictedParamNames.Contains(property.Name.ToLowerInvariant()))
                    {
                        property.Name = "__" + property.Name + "__";
                    }
                    // GetOverrideCatProperties relies on this group value to tell same-named
                    // properties apart.
                    property.SourceParameterGroup = propCategory.DisplayName;

                    properties.Add(property);
                }
            }

            return properties;
        }

        /// <summary>
        /// File Name, Source Document Id and Original File Type are always added. Handle and Layer
        /// are added only when non-null and non-empty. Name is added whenever instanceName is not
        /// the empty string. Type Name and Unique Type Id are added only when assembleType is
        /// given.
        /// </summary>
        public IEnumerable<IParameter> GetIdentityProperties(string handle, string layerName, long sourceDocumentId,
            string sourceFileName, string originalFileType, string instanceName = "", IObject assembleType = null)
        {
            List<IParameter> properties = new List<IParameter>();

            properties.Add(new EditableParameter("File Name", sourceFileName, ParameterType.Text, "", identityGroup));
            properties.Add(new EditableParameter("Source Document Id", sourceDocumentId, ParameterType.Long, "", identityGroup));

            properties.Add(new EditableParameter("Original File Type", originalFileType, ParameterType.Text, "", identityGroup));

            if (handle != null && handle != string.Empty)
            {
                properties.Add(new EditableParameter("Handle", handle, ParameterType.Text, "", identityGroup));
            }

            if (layerName != null && layerName != string.Empty)
            {
                properties.Add(new EditableParameter("Layer", layerName, ParameterType.Text, "", identityGroup));
            }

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
        /// Picks the parameter type and unit label from the variant's DataType; any type not listed
        /// falls back to text via ToString.
        /// </summary>
        public EditableParameter GetProperty(AN.DataProperty dataProperty)
        {
            var name = dataProperty.DisplayName;
            var value = dataProperty.Value;
            EditableParameter prop;
            switch (value.DataType)
            {
                case AN.VariantDataType.Double:
                    var val = value.ToDouble();
                    // Positive or negative infinity is stored as 0, so the numeric parameter
                    // always holds a finite or NaN value.
                    if (double.IsInfinity(val)) val = 0;
                    prop = new EditableParameter(name, val, ParameterType.Number, "");
                    break;

                case AN.VariantDataType.Int32:
                    prop = new EditableParameter(name, value.ToInt32(), ParameterType.Integer, "");
                    break;

                case AN.VariantDataType.Boolean:
                    prop = new EditableParameter(name, value.ToBoolean(), ParameterType.Boolean, "");
                    break;

                case AN.VariantDataType.DisplayString:
                    prop = new EditableParameter(name, value.ToDisplayString(), ParameterType.Text, "");
                    break;

                // Stored as a long tick count (100-nanosecond intervals since 0001-01-01) rather
                // than as text.
                case AN.VariantDataType.DateTime:
                    var dateTime = value.ToDateTime();
                    prop = new EditableParameter(name, dateTime.Ticks, ParameterType.Long, "");
                    break;

                case AN.VariantDataType.IdentifierString:
                    prop = new EditableParameter(name, value.ToDisplayString(), ParameterType.Text, "");
                    break;

                case AN.VariantDataType.Point2D:
                    prop = new EditableParameter(name, value.ToString(), ParameterType.Text, "");
                    break;

                case AN.VariantDataType.Point3D:
                    prop = new EditableParameter(name, value.ToString(), ParameterType.Text, "");
                    break;

                case AN.VariantDataType.NamedConstant:
                    var constant = value.ToNamedConstant();
                    // Keeps the text between the first and last double quote. For `Type "Wall"`
                    // the quotes sit at 5 and 10, so sIndex becomes 6 and Substring(6, 4) gives
                    // "Wall". Without quotes, IndexOf returns -1 and sIndex becomes 0. With one
                    // quote, eIndex is below sIndex. In both cases the full display name is kept.
                    int sIndex = constant.DisplayName.IndexOf('"');
                    int eIndex = constant.DisplayName.LastIndexOf('"');
                    sIndex++;
                    string strValue = value.ToNamedConstant().DisplayName;
                    if (sIndex > 0 && eIndex > sIndex)
                    {
                        strValue = constant.DisplayName.Substring(sIndex, eIndex - sIndex);
                    }
                    prop = new EditableParameter(name, strValue, ParameterType.Text, "");
                    break;

                case AN.VariantDataType.DoubleLength:
                    prop = new EditableParameter(name, value.ToDoubleLength(), ParameterType.Number, GetLengthUnit());
                    break;

                case AN.VariantDataType.DoubleAngle:
                    prop = new EditableParameter(name, value.ToDoubleAngle(), ParameterType.Number, "Radians");
                    break;

                case AN.VariantDataType.DoubleArea:
                    prop = new EditableParameter(name, value.ToDoubleArea(), ParameterType.Number, GetAreaUnit());
                    break;

                case AN.VariantDataType.DoubleVolume:
                    prop = new EditableParameter(name, value.ToDoubleVolume(), ParameterType.Number, GetVolumeUnit());
                    break;

                default:
                    prop = new EditableParameter(name, value.ToString(), ParameterType.Text, "");
                    break;
            }

            return prop;
        }

        /// <summary>
        /// Metric units and Yards or Miles lose their trailing 's', so Meters gives "Meter" and
        /// Miles gives "Mile". Irregular imperial names are spelled out, and any unit not listed
        /// gives an empty string.
        /// </summary>
        private string GetLengthUnit()
        {
            switch (Units)
            {
                case Autodesk.Navisworks.Api.Units.Meters:
                case Autodesk.Navisworks.Api.Units.Centimeters:
                case Autodesk.Navisworks.Api.Units.Millimeters:
                case Autodesk.Navisworks.Api.Units.Yards:
                case Autodesk.Navisworks.Api.Units.Kilometers:
                case Autodesk.Navisworks.Api.Units.Miles:
                case Autodesk.Navisworks.Api.Units.Micrometers:
                    return Units.ToString().TrimEnd('s');

                case Autodesk.Navisworks.Api.Units.Feet:
                    return "Foot";

                case Autodesk.Navisworks.Api.Units.Inches:
                    return "Inch";

                case Autodesk.Navisworks.Api.Units.Mils:
                    return "Mil";

                case Autodesk.Navisworks.Api.Units.Microinches:
                    return "Microinch";

                default:
                    return "";
            }
        }

        private string GetAreaUnit()
        {
            // For Meters this gives "Square Meter". With an unlisted unit it gives "Square " with
            // a trailing space; volumes behave the same way with "Cubic ".
            return "Square " + GetLengthUnit();
        }

        private string GetVolumeUnit()
        {
            return "Cubic " + GetLengthUnit();
        }

        #endregion Public Properties
    }
}
