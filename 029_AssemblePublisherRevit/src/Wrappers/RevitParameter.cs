/*
 * Wraps one Revit Parameter of an element or element type behind the IParameter contract, so the
 * publisher can see its name, type details and value. Details such as the name, read-only flag and
 * storage type are read from Revit on first access and cached. Values are read and written through
 * the nested ParameterConverter classes. A static registry keyed by ParameterType picks, for each
 * parameter, the last converter whose CanConvert accepts it. Reading a value can also fill the
 * referenced category and enum id as side effects, and every write raises Updated with the values
 * before and after it. Names and string values are capped at 127 characters on the way in and on
 * the way out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.EventArgs;
using Assemble.Domain.Interfaces;
using Assemble.Publisher.Common;
using Autodesk.Revit.DB;
using NLog;
using ParameterType = Assemble.Domain.Interfaces.ParameterType;

namespace Assemble.Publisher.Revit.Wrappers
{
    public class RevitParameter : IParameter
    {
        public enum AssembleDoorFunction
        {
            Interior,
            Exterior
        }

        public enum AssembleYesNo
        {
            No,
            Yes
        }

        /// <summary>
        /// True when the wrapped parameter belongs to an element type rather than an instance;
        /// ElementIsType returns it unchanged.
        /// </summary>
        private readonly bool _isType;
        private readonly Parameter _parameter;
        private readonly RevitDocument _document;
        private bool _isEnum;
        /// <summary>
        /// Set only as a side effect of GetValue in ElementIdConverter, WorksetConverter or
        /// MaterialConverter; it stays null until a value has been loaded.
        /// </summary>
        private string _referencedCategory;
        private Lazy<bool> _isReadOnly;
        private Lazy<bool> _isCustom;
        private Lazy<string> _name;
        private Lazy<string> _sourceParameterType;
        private Lazy<string> _sourceParameterGroup;
        private Lazy<string> _sourceStorageType;
        /// <summary>
        /// Cached parameter value. Null means it has not been loaded yet or was cleared by a write,
        /// and the next read then reloads it through ParameterConverter.
        /// </summary>
        private Sync<object> _value;
        private int? _sourceId;
        /// <summary>
        /// Set by RegisterEnum, which MaterialConverter calls every time it reads a value.
        /// </summary>
        private int? _enumId;

        /// <summary>
        /// Names are compared in lower case, so 'PK' and 'Category Name' are both wrapped in double
        /// underscores by Name.
        /// </summary>
        private List<string> _restrictedParamNames = new List<string>() { "category name", "pk" }; //category name is something Revit uses under the hood and will cause issues for schedules that try to use it

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public event EventHandler<ParameterUpdatedEventArgs> Updated;

        /// <summary>
        /// Raises Updated only when a handler is attached. saved is null when the converter found
        /// nothing to change, and false when no converter exists or Revit rejected the write.
        /// </summary>
        protected void OnUpdated(bool? saved, object previousValue, object newValue, string message = null)
        {
            if (Updated != null)
            {
                Updated(this, new ParameterUpdatedEventArgs(saved, message) { PreviousValue = previousValue, NewValue = newValue });
            }
        }

        //need this function as its going to get called before we are ready to call into the lazy loaded values
        public static string CheckStringLength(string value, RevitParameter parameter, bool setName)
        {
            //256 is the general limit we'll cap at 127 to allow for a sequence number to be appended
            var truncatedValue = value;
            int maxLength = 127;
            // Values of 127 characters or fewer pass through unchanged, without trimming. Example:
            // a 130-character name ending in '--' is trimmed of dashes and spaces to 128
            // characters, then cut to the first 127.
            if (truncatedValue.Length > maxLength)
            {
                truncatedValue = truncatedValue.Trim('-', ' ');
                if (truncatedValue.Length > maxLength)
                {
                    truncatedValue = truncatedValue.Substring(0, maxLength);
                }

                // The name branch logs only SourceId, because reading parameter.Name here would
                // call back into Name while Name is still building its result.
                if (setName)
                {
                    Logger.Trace("Parameter name length is to long for SourceId: {0}", parameter.SourceId);
                    Logger.Trace("      Original name: {0}", value);
                    Logger.Trace("      Truncated name: {0}", truncatedValue);
                }
                else
                {
                    var paramName = parameter.Name;
                    Logger.Trace("Parameter value string length to long for SourceId: {0}", parameter.SourceId);
                    Logger.Trace("      Parameter name: {0}", paramName);
                    Logger.Trace("      Original value: {0}", value);
                    Logger.Trace("      Truncated value: {0}", truncatedValue);
                }
            }
            return truncatedValue;
        }

        public RevitParameter(bool isType, Parameter parameter, RevitDocument document)
        {
            _isType = isType;
            _parameter = parameter;
            _document = document;
        }

        public bool ElementIsType
        {
            get => _isType;
        }

        public string Name
        {
            get
            {
                // The name is worked out once. After the first read the Lazy already holds a
                // created value, so later reads return it directly.
                if (_name != null && _name.IsValueCreated)
                {
                    return _name.Value;
                }

                // Passing setName true keeps CheckStringLength from reading Name again. Example:
                // 'Category Name' lowers to 'category name', which is restricted, so the result is
                // '__Category Name__'.
                var paramName = CheckStringLength(_parameter.Definition.Name, this, true);
                if (_restrictedParamNames.Contains(paramName.ToLowerInvariant()))
                {
                    paramName = "__" + paramName + "__";
                }

                _name = new Lazy<string>(() => paramName);

                return _name.Value;
            }
        }

        public string UnitType
        {
            get
            {
                try
                {
                    // Any exception from the unit lookup is swallowed and reported as null.
                    // Parameters not stored as Double get an empty string from the mapper instead.
                    return RevitUnitMapper.GetUnitName(_parameter);
                }
                catch
                {
                }
                return null;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                if (_isReadOnly != null && _isReadOnly.IsValueCreated)
                {
                    return _isReadOnly.Value;
                }

                _isReadOnly = new Lazy<bool>(() => _parameter.IsReadOnly);

                return _isReadOnly.Value;
            }
        }

        public string SourceParameterType
        {
            get
            {
                if (_sourceParameterType != null && _sourceParameterType.IsValueCreated)
                {
                    return _sourceParameterType.Value;
                }

                // The data type is fetched right away, then translated through the document's
                // ParameterTypes table by GetParameterType. Unknown or empty ids become 'Invalid',
                // which GeneralEnumConverter checks for.
                var type = _parameter.Definition.GetDataType();

                _sourceParameterType = new Lazy<string>(() => GetParameterType(type));

                return _sourceParameterType.Value;
            }
        }

        public string SourceParameterGroup
        {
            get
            {
                if (_sourceParameterGroup != null && _sourceParameterGroup.IsValueCreated)
                {
                    return _sourceParameterGroup.Value;
                }

                // ElementIdConverter compares this group label against 'Phasing'.
                _sourceParameterGroup = new Lazy<string>(() => LabelUtils.GetLabelFor(_parameter.Definition.ParameterGroup));

                return _sourceParameterGroup.Value;
            }
        }

        public string SourceStorageType
        {
            get
            {
                if (_sourceStorageType != null && _sourceStorageType.IsValueCreated)
                {
                    return _sourceStorageType.Value;
                }

                // The StorageType enum name, such as 'Integer', is the text that IntegerConverter
                // and GeneralEnumConverter compare against.
                _sourceStorageType = new Lazy<string>(() => _parameter.StorageType.ToString());

                return _sourceStorageType.Value;
            }
        }

        public string ReferencedCategory
        {
            get
            {
                // The referenced category is only set as a side effect of a converter's GetValue,
                // so the value is loaded first if it is not cached.
                if (_value == null)
                {
                    _value = new Sync<object>(ParameterConverter.GetParameterValue(this));
                }

                return _referencedCategory;
            }
        }

        /// <summary>
        /// Category that ElementIdConverter uses to resolve a non-numeric name on write; when it is
        /// null, such names are ignored.
        /// </summary>
        public ApplicationCategory SetValueReferencedCategory { get; set; }

        public bool InheritedFromType { get; set; }

        public bool IsAssemble
        {
            get { return false; }
        }

        public bool IsCustom
        {
            get
            {
                if (_isCustom != null && _isCustom.IsValueCreated)
                {
                    return _isCustom.Value;
                }

                // A parameter with no element counts as not custom. Otherwise the document decides
                // from the definition and the element's category.
                _isCustom = new Lazy<bool>(() => _parameter.Element != null && _document.IsCustom(_parameter.Definition, _parameter.Element.Category));

                return _isCustom.Value;
            }
        }

        public int SourceId
        {
            get
            {
                if (!_sourceId.HasValue)
                {
                    // Read once from the owning element's id, then reused by RegisterEnum and by
                    // the log messages in CheckStringLength.
                    _sourceId = _parameter.Element.Id.IntegerValue;
                }

                return _sourceId.Value;
            }
        }

        public ParameterType Type
        {
            get
            {
                // Maps Revit storage to the key used to look up converters. Any other storage kind
                // falls through to None and is handled by NoneConverter.
                switch (_parameter.StorageType)
                {
                    case StorageType.ElementId:
                        {
                            return ParameterType.Reference;
                        }
                    case StorageType.String:
                        {
                            return ParameterType.String;
                        }
                    case StorageType.Integer:
                        {
                            return ParameterType.Number;
                        }
                    case StorageType.Double:
                        {
                            return ParameterType.Decimal;
                        }
                }
                return ParameterType.None;
            }
        }

        public object Value
        {
            get
            {
                if (_value == null)
                {
                    // The first read runs the matching converter through GetParameterValue and
                    // caches the result.
                    _value = new Sync<object>(ParameterConverter.GetParameterValue(this));
                }

                return _value.Value;
            }
            set
            {
                // String values are capped at 127 characters before they reach the converter.
                if (value is string)
                {
                    value = CheckStringLength(value.ToString(), this, false);
                }
                
                // The cached _value is cleared after the write, so the next read of Value reloads
                // it from Revit.
                ParameterConverter.SetParameterValue(this, value);
                _value = null;
            }
        }

        public int? EnumId
        {
            get
            {
                // Loading the value runs the converter, and that is where MaterialConverter
                // registers an enum and sets _enumId.
                if (_value == null)
                {
                    _value = new Sync<object>(ParameterConverter.GetParameterValue(this));
                }

                return _enumId;
            }
        }

        public bool IsEnum
        {
            get
            {
                if (_value == null)
                {
                    _value = new Sync<object>(ParameterConverter.GetParameterValue(this));
                }

                return _isEnum;
            }
        }

        public IEnumerable<ApplicationCategory> ReferenceCategories
        {
            get { return _document.ReferenceCategories; }
        }

        public IEnumerationMapper EnumerationMapper
        {
            get { return _document.EnumerationMapper; }
        }

        public void RegisterEnum<T>() where T : struct, IConvertible
        {
            // Both overloads register with the document under this element's SourceId and Name,
            // and keep the returned id for EnumId.
            _enumId = _document.RegisterEnum<T>(SourceId, Name);
        }

        public void RegisterEnum(string enumHandle, IEnumerable<string> enumValues)
        {
            _enumId = _document.RegisterEnum(SourceId, Name, enumHandle, enumValues);
        }

        private string GetParameterType(ForgeTypeId typeId)
        {
            // Null or empty type ids, and ids missing from the document's table, both map to
            // 'Invalid'.
            if (typeId == null || string.IsNullOrEmpty(typeId.TypeId))
            {
                return "Invalid";
            }

            string type;
            if (_document.ParameterTypes.TryGetValue(typeId, out type))
            {
                return type;
            }

            return "Invalid";
        }

        #region Nested Types

        /// <summary>
        /// Base for the strategies that read and write a RevitParameter's value. Each one declares
        /// the ParameterType it serves and a CanConvert test that narrows that further.
        /// </summary>
        public abstract class ParameterConverter
        {
            static ParameterConverter()
            {
                _converters = new MultiDictionary<ParameterType, ParameterConverter>();

                // Order matters here: GetConverter takes the last accepting converter for a type.
                // If the collection keeps insertion order, the specialised converters in the
                // second batch beat the general ones of the same type whenever their CanConvert
                // passes.
                Register(
                    new IntegerConverter(),
                    new DoubleConverter(),
                    new ElementIdConverter(),
                    new NoneConverter(),
                    new StringConverter()
                );

                Register(
                    new GeneralEnumConverter(),
                    new WorksetConverter(),
                    new YesNoConverter(),
                    new MaterialConverter()
                );
            }

            private static readonly MultiDictionary<ParameterType, ParameterConverter> _converters;

            public abstract ParameterType ParameterType { get; }

            public abstract bool CanConvert(RevitParameter parameter);

            public abstract object GetValue(RevitParameter parameter);

            /// <summary>
            /// Returns Revit's Set result when a write is attempted, and null when the value is
            /// unchanged and nothing is written.
            /// </summary>
            public abstract bool? SetValue(RevitParameter parameter, object value);

            public static void Register(params ParameterConverter[] converter)
            {
                Guard.NotNull(converter, "converter");
                foreach (var c in converter)
                {
                    _converters.Add(c.ParameterType, c);
                }
            }

            public static void Unregister(ParameterConverter converter)
            {
                Guard.NotNull(converter, "converter");
                _converters.Remove(converter.ParameterType, converter);
            }

            public static object GetParameterValue(RevitParameter parameter)
            {
                // Throws ArgumentOutOfRangeException, named after the parameter, when no converter
                // exists or none accepts it. String results are capped at 127 characters.
                var converter = GetConverter(parameter);
                if (converter == null)
                {
                    throw new ArgumentOutOfRangeException(parameter.Name, "Unsupported Revit parameter type.");
                }

                var result = converter.GetValue(parameter);
                if (result is string)
                {
                    result = CheckStringLength(result.ToString(), parameter, false);
                }

                return result;
            }

            public static void SetParameterValue(RevitParameter parameter, object value)
            {

                var converter = GetConverter(parameter);
                // Reading Value before the write records the old value for the event, loading it
                // from Revit if it was not cached.
                object valueBefore = parameter.Value;
                // With no converter, saved stays false and nothing is written, yet Updated is
                // still raised.
                bool? saved = false;

                if (converter != null)
                {
                    saved = converter.SetValue(parameter, value);
                }

                // For yes/no parameters the requested value is reported as the new one. Every
                // other result is read back from Revit, so the event carries what Revit actually
                // stored.
                object valueAfter = converter is YesNoConverter ? value : GetParameterValue(parameter);
                
                parameter.OnUpdated(saved, valueBefore, valueAfter);
            }

            private static ParameterConverter GetConverter(RevitParameter parameter)
            {
                // Converters are found by the parameter's storage-based Type; a type with no
                // registered converters gives null.
                var parameterType = parameter.Type;
                ICollection<ParameterConverter> converters;

                if (!_converters.TryGetValues(parameterType, out converters))
                {
                    return null;
                }

                // Example: a Yes/No parameter has Integer storage, so its Type is Number.
                // IntegerConverter and YesNoConverter both accept it, and the later-registered
                // YesNoConverter is returned.
                var preferableConverter = converters.LastOrDefault(c => c.CanConvert(parameter));

                return preferableConverter;
            }
        }

        public sealed class IntegerConverter : ParameterConverter
        {
            public override ParameterType ParameterType
            {
                get { return ParameterType.Number; }
            }

            public override bool CanConvert(RevitParameter parameter)
            {
                return parameter.SourceStorageType == "Integer";
            }

            public override object GetValue(RevitParameter parameter)
            {
                return parameter._parameter.AsInteger();
            }

            public override bool? SetValue(RevitParameter parameter, object value)
            {
                // Null writes 0, and Revit is written only when the integer differs from the
                // stored one.
                var intValue = value == null
                               ? 0
                               : Convert.ToInt32(value);

                if (intValue != parameter._parameter.AsInteger())
                {
                    return parameter._parameter.Set(intValue);
                }

                return null;
            }
        }

        public sealed class DoubleConverter : ParameterConverter
        {
            /// <summary>
            /// Differences of 0.01 or less, in the units Revit returns, count as unchanged.
            /// Example: stored 2.000 and new 2.005 differ by 0.005, so nothing is written and null
            /// is returned.
            /// </summary>
            private const double TOLERANCE = 0.01;

            public override ParameterType ParameterType
            {
                get { return ParameterType.Decimal; }
            }

            public override bool CanConvert(RevitParameter parameter)
            {
                return true;
            }

            public override object GetValue(RevitParameter parameter)
            {
                return parameter._parameter.AsDouble();
            }

            public override bool? SetValue(RevitParameter parameter, object value)
            {
                // A null value is treated as 0.
                var doubleValue = value != null
                                  ? Convert.ToDouble(value)
                                  : 0d;

                if (Math.Abs(parameter._parameter.AsDouble() - doubleValue) > TOLERANCE)
                {
                    return parameter._parameter.Set(doubleValue);
                }

                return null;
            }
        }

        public sealed class ElementIdConverter : ParameterConverter
        {
            public override ParameterType ParameterType
            {
                get { return ParameterType.Reference; }
            }

            public override bool CanConvert(RevitParameter parameter)
            {
                return true;
            }

            public override object GetValue(RevitParameter parameter)
            {
                var elementId = parameter._parameter.AsElementId();
                // Returns the referenced element's name. Its category is recorded only when that
                // category's name appears in the document's ReferenceCategories.
                var referencedElement = parameter._document.GetElement(elementId);

                if (referencedElement != null)
                {
                    if (referencedElement.Category != null)
                    {
                        if (parameter.ReferenceCategories.Any(x => x.Name.Equals(referencedElement.Category.Name)))
                        {
                            parameter._referencedCategory = referencedElement.Category.Name;
                        }
                    }
                    return referencedElement.Name;
                }
                else
                {
                    // With no referenced element, parameters in the Phasing group are still tagged
                    // as referencing 'Phases', and the value returned is null.
                    if (parameter.SourceParameterGroup == "Phasing")
                    {
                        parameter._referencedCategory = "Phases";
                    }
                    return null;
                }
            }

            public override bool? SetValue(RevitParameter parameter, object value)
            {
                // Null or empty input clears the reference by writing the invalid element id.
                if (value == null || string.IsNullOrEmpty(value.ToString()))
                {
                    // Remove reference
                    return parameter._parameter.Set(new ElementId(ElementId.InvalidElementId.IntegerValue));
                }
                else
                {
                    int id = 0;
                    // A numeric string is taken as an element id and written only when it differs
                    // from the current one.
                    if (int.TryParse(value.ToString(), out id))
                    {
                        if (parameter._parameter.AsElementId().IntegerValue != id)
                        {
                            return parameter._parameter.Set(new ElementId(id));
                        }
                    }
                    else if (parameter.SetValueReferencedCategory != null)
                    {
                        // A non-numeric string is looked up as an element name in
                        // SetValueReferencedCategory, and a failed lookup throws
                        // UpdateReferencedElementNotFoundException. Without that category the name
                        // is ignored and null is returned.
                        var ac = parameter.SetValueReferencedCategory;
                        var name = value.ToString().Trim();
                        id = parameter._document.GetReferencedCategoryElementId(ac, name);
                        if (id == ElementId.InvalidElementId.IntegerValue)
                        {
                            throw new UpdateReferencedElementNotFoundException(ac.Name, name);
                        }
                        return parameter._parameter.Set(new ElementId(id));
                    }
                }

                return null;
            }
        }

        public sealed class NoneConverter : ParameterConverter
        {
            public override ParameterType ParameterType
            {
                get { return ParameterType.None; }
            }

            public override bool CanConvert(RevitParameter parameter)
            {
                return true;
            }

            public override object GetValue(RevitParameter parameter)
            {
                return parameter._parameter.AsString();
            }

            public override bool? SetValue(RevitParameter parameter, object value)
            {
                // Writes on every call, with no comparison against the current value.
                return value == null
                       ? parameter._parameter.Set((string)null)
                       : parameter._parameter.Set(value.ToString());
            }
        }

        public sealed class StringConverter : ParameterConverter
        {
            public override ParameterType ParameterType
            {
                get { return ParameterType.String; }
            }

            public override bool CanConvert(RevitParameter parameter)
            {
                return true;
            }

            public override object GetValue(RevitParameter parameter)
            {
                return parameter._parameter.AsString();
            }

            public override bool? SetValue(RevitParameter parameter, object value)
            {
                // Example: a new value of '  ' against a current null is blank on both sides, so
                // nothing is written and null is returned. 'A ' against 'A' trims to equal and is
                // skipped too.
                var newValue = (value == null ? string.Empty : value.ToString()).Trim();
                var currentValue = parameter._parameter.AsString();

                if (newValue == currentValue || string.IsNullOrWhiteSpace(newValue) && string.IsNullOrWhiteSpace(currentValue))
                {
                    return null;
                }
                
                return parameter._parameter.Set(newValue);
            }
        }

        public sealed class GeneralEnumConverter : ParameterConverter
        {
            public override ParameterType ParameterType
            {
                get { return ParameterType.Number; }
            }

            public override bool CanConvert(RevitParameter parameter)
            {
                // Accepts Integer-stored parameters whose data type is unmapped ('Invalid') or
                // Text. YesNoConverter and WorksetConverter are registered later, so they win when
                // they also match.
                return (parameter.SourceParameterType == "Invalid" || parameter.SourceParameterType == "Text") &&
                       parameter.SourceStorageType == "Integer";
            }

            public override object GetValue(RevitParameter parameter)
            {

                var value = parameter._parameter.AsValueString();
                if(string.IsNullOrWhiteSpace(value))//sometimes revit won't return a string value just because the user has not configured what the numbers represent in the project
                {   //we try to determine if we can map the enum relationship in assemble
                    var activeCategory = parameter._parameter.Element.Category;
                    if (activeCategory != null)
                    {
                        var intValue = parameter._parameter.AsInteger();
                        // The mapper is asked with the parameter name, the raw integer and the
                        // category name, and a null result gives an empty string. Without a
                        // category, the blank display string is returned as it is.
                        var mappedValue = parameter.EnumerationMapper.Map(parameter.Name, intValue, activeCategory.Name);
                        value = mappedValue?.ToString() ?? string.Empty;
                    }
                }

                return value;
            }

            public override bool? SetValue(RevitParameter parameter, object value)
            {
                var currentValue = parameter._parameter.AsInteger();
                int newValue;

                // Only input that parses as an integer is written; any other input is ignored and
                // null is returned.
                if (value != null && int.TryParse(value.ToString(), out newValue))
                {
                    if (newValue != currentValue)
                    {
                        return parameter._parameter.Set(newValue);
                    }
                }

                return null;
            }
        }

        public sealed class WorksetConverter : ParameterConverter
        {
            public override ParameterType ParameterType
            {
                get { return ParameterType.Number; }
            }

            public override bool CanConvert(RevitParameter parameter)
            {
                // Matched by the definition's exact name, not by its data type.
                return parameter._parameter.Definition.Name == "Workset";
            }

            public override object GetValue(RevitParameter parameter)
            {
                // Marks the reference only when the document offers a 'Worksets' category, then
                // returns the workset name for the stored integer id.
                if (parameter.ReferenceCategories.Any(c => c.Name == "Worksets"))
                {
                    parameter._referencedCategory = "Worksets";
                }
                return parameter._document.GetWorksetName(parameter._parameter.AsInteger());
            }

            public override bool? SetValue(RevitParameter parameter, object value)
            {
                // Convert.ToInt32 turns null into 0, which is then written if the stored id
                // differs.
                var id = Convert.ToInt32(value);
                if (parameter._parameter.AsInteger() != id)
                {
                    return parameter._parameter.Set(id);
                }
                return null;
            }
        }

        public sealed class YesNoConverter : ParameterConverter
        {
            public override ParameterType ParameterType
            {
                get { return ParameterType.Number; }
            }

            public override bool CanConvert(RevitParameter parameter)
            {
                return parameter._parameter.Definition.GetDataType() == SpecTypeId.Boolean.YesNo;
            }

            public override object GetValue(RevitParameter parameter)
            {
                // Only 1 reads as 'Yes'; 0 and any other stored integer read as 'No'.
                return parameter._parameter.AsInteger() == 1 ? "Yes" : "No";
            }

            public override bool? SetValue(RevitParameter parameter, object value)
            {
                var currentValue = parameter._parameter.AsInteger() == 1 ? "Yes" : "No";
                var newValue = 0;

                // Null leaves the parameter alone, and a case-insensitive match with the current
                // text skips the write. Any other text except 'yes' writes 0. For example, 'Maybe'
                // against a current 'Yes' stores 0.
                if (value != null && !currentValue.Equals((string)value, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (value.ToString().Equals("yes", StringComparison.InvariantCultureIgnoreCase))
                    {
                        newValue = 1;
                    }

                    return parameter._parameter.Set(newValue);
                }

                return null;
            }
        }

        public sealed class MaterialConverter : ParameterConverter
        {
            public override ParameterType ParameterType
            {
                get { return ParameterType.Reference; }
            }

            public override bool CanConvert(RevitParameter parameter)
            {
                // Accepts Reference parameters whose name ends in 'Material', so it takes
                // precedence over ElementIdConverter for them.
                return parameter.Name.EndsWith("Material");
            }

            public override object GetValue(RevitParameter parameter)
            {
                // Every read registers the document's material names again as an enum keyed by
                // this parameter's name, which sets _enumId.
                parameter.RegisterEnum(parameter.Name, parameter._document.MaterialNames);
                var material = parameter._document.GetElement(parameter._parameter.AsElementId());

                if (material != null)
                {
                    if (material.Category != null)
                    {
                        if (parameter.ReferenceCategories.Any(x => x.Name.Equals(material.Category.Name)))
                        {
                            parameter._referencedCategory = material.Category.Name;
                        }
                    }
                  
                    return material.Name;
                }

                return null;
            }

            public override bool? SetValue(RevitParameter parameter, object value)
            {
                if (value != null)
                {
                    var material = value.ToString();
                    // A non-null value is looked up by material name and its id is written,
                    // without comparing it to the current material.
                    var matId = parameter._document.GetMaterialByName(material);

                    return parameter._parameter.Set(matId.Id);
                }
                else if (GetValue(parameter) != null)
                {
                    // Remove reference
                    return parameter._parameter.Set(new ElementId(ElementId.InvalidElementId.IntegerValue));
                }

                // Null with no current material leaves the parameter unchanged.
                return null;
            }
        }

        #endregion
    }
}
