/*
 * Evaluates formula-defined properties with NCalc against parameter values read from a container.
 * The constructor keeps only definitions that have a formula for the chosen datasource, and
 * records the identifiers each formula reads. Evaluate first picks the definitions to compute and
 * gathers the container parameters they reference. It turns numeric strings with units into
 * doubles and applies the caller's unit conversion. It then evaluates each formula in list order,
 * writing every result back into the shared parameter dictionary so later formulas can read it.
 * NCalc event handlers supply the exists function and the pi and null names.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;
using Assemble.Constants;
using Assemble.Data;
using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;
using Assemble.Dto.Contracts;
using System.Globalization;
using Microsoft.Extensions.Logging;
using Assemble.Domain;
using Assemble.Utils;
using Assemble.Public.Logging;

namespace FenleNo
{
    /// <summary>
    /// Used to do math based on revit parameters as well as static defined parameters
    /// </summary>
    public class CategoryExpressionParser
    {
        private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();
        private readonly ICategoryHelper _categoryHelper;
        private readonly IEnumerable<CustomPropertyDefinition> _customProperties;
        /// <summary>
        /// Chooses which formula each definition uses: Revit selects RevitParameterTransform, any
        /// other value selects AutoCadParameterTransform.
        /// </summary>
        private readonly Datasource _datasource;
        //Map of Definition to Parameters contained
        private Dictionary<string, Tuple<CustomPropertyDefinition, HashSet<string>>> _identifiersPerDefintion;
        //Assembled List of parameters to throw away
        private readonly Dictionary<string, HashSet<string>> _undefinedProperties = new Dictionary<string, HashSet<string>>();
        /// <summary>
        /// Marker for formulas that should be recomputed when their float value is zero; it is
        /// matched after all spaces are removed from the formula.
        /// </summary>
        private const string EVALUATE_ZERO = "0==0";
        /// <summary>
        /// Used to encapsulate math parsing to keep workbook consistency
        /// </summary>
        /// <param name="categoryHelper">Category helper used to access the \custom parameters</param>
        /// <param name="customProperties">Custom properties which the object supports </param>
        /// <param name="datasource">The data source for the property definition.</param>
        public CategoryExpressionParser(ICategoryHelper categoryHelper, IEnumerable<CustomPropertyDefinition> customProperties, Datasource datasource)
        {
            if (categoryHelper == null) throw new ArgumentNullException(nameof(categoryHelper));
            // Rejects any value outside the declared Datasource members, so the Revit/AutoCad
            // branching below only ever sees defined values.
            if (!Enum.IsDefined(typeof(Datasource), datasource)) throw new ArgumentOutOfRangeException(nameof(datasource));
            _categoryHelper = categoryHelper;
            _datasource = datasource;
            // Definitions whose formula for this datasource is empty or whitespace are dropped
            // here and never evaluated.
            _customProperties = datasource == Datasource.Revit ?
                customProperties.Where(p => !string.IsNullOrWhiteSpace(p.RevitParameterTransform)).ToArray()
                : customProperties.Where(p => !string.IsNullOrWhiteSpace(p.AutoCadParameterTransform)).ToArray();
            // Keyed by definition name; ToDictionary throws ArgumentException if two kept
            // definitions share a name. Each tuple pairs the definition with the identifier set
            // its formula reads.
            _identifiersPerDefintion = _customProperties.ToDictionary(x => x.Name,
                x => new Tuple<CustomPropertyDefinition, HashSet<string>>(x, GetParameters(GetCustomPropertyFormula(x))));
        }

        /// <summary>
        /// List of additional acceptable units for a string input into a numeric factor.
        /// </summary>
        private static readonly List<string> acceptableUnits = new List<string>(
        new[]
            {
                 "ft³/h"
                ,"ft³/min"
                ,"ft³/s"
                ,"L/s"
                ,"L/min"
                ,"CFM"
                ,"'"
                ,"\""
                ,"mm"
                ,"cm"
                ,"m"
                ,"GPM"
                ,"GPH"
                ,"m³/h"
                ,"m³/min"
                ,"m³/s"
            });

        /// <summary>
        /// Mapping of above acceptable units to standard representation in calculations
        /// </summary>
        private static readonly Dictionary<string, string> acceptableUnitsNormalization = new Dictionary<string, string>
        {
            {"ft³/min", "Cubic Feet Per Minute" },
            {"ft³/h", "Cubic Feet Per Hour" },
            {"ft³/s", "Cubic Feet Per Second" },
            {"L/s", "Liters Per Second" },
            {"L/min", "Liters Per Minute" },
            {"CFM", "Cubic Feet Per Minute" },
            {"'", "Foot" },
            {"\"", "Inch" },
            {"mm", "Millimeter"},
            {"m", "Meter"},
            {"cm", "Centimeter"},
            {"GPM", "Gallons Per Minute" },
            {"GPH", "Gallons Per Hour" },
            {"m³/h", "Cubic Meters Per Hour" },
            {"m³/min", "Cubic Meters Per Minute" },
            {"m³/s", "Cubic Meters Per Second" },
        };



        /// <summary>
        /// Evaluate the defined types against the available parameters
        ///</summary>
        /// <param name="container">Container to use to evaluate parameters</param>
        public IEnumerable<TypedProperty> Evaluate(IParameterContainer container, Action<IParameter, Datasource> unitConversionMethod)
        {
            var properties = new List<TypedProperty>();
            // An empty list is returned when there is nothing to evaluate or no container.
            if (_customProperties == null || !_customProperties.Any() || container == null) return properties;

            var customParameters = new Dictionary<string, object>();
            var parameterDictionary = new Dictionary<string, object>();
            var availableParameters = _categoryHelper.GetAvailableParameters(container).ToList();
            // Selects definitions to compute: those whose own key is absent from the container,
            // and float ones whose current value is 0 and whose formula contains "0==0".
            var notContained = _customProperties.Where(x =>
            {
                var parameterKey = Extensions.CreateParameterKey(x.Name, x.DataType);
                var param = _categoryHelper.GetParameter(container, parameterKey);
                //This handles the case of sent parameters which may be included in a grouping in an object,  but do not have a value to match
                return !availableParameters.Contains(parameterKey) ||
                       (x.DataType == "float" &&
                       Convert.ToDouble(param.Value) == 0 &&
                       GetCustomPropertyFormula(x).Replace(" ", string.Empty).Contains(EVALUATE_ZERO));
            }).Select(c => c.Name).ToList();
            var definitions = new List<Tuple<CustomPropertyDefinition, HashSet<string>>>();
            // A selected definition is kept if its formula reads no identifiers (a constant). It
            // is also kept if an identifier matches an available parameter whose space-stripped
            // key starts with that identifier plus "_", or if it names another definition.
            foreach (var defintion in _identifiersPerDefintion.Where(d => notContained.Contains(d.Key)))
            {
                if (!defintion.Value.Item2.Any()) definitions.Add(defintion.Value);
                else if (availableParameters.Any(x => defintion.Value.Item2.Any(y => x.Replace(" ", "").StartsWith(y + "_"))) || _identifiersPerDefintion.Keys.Any(x => defintion.Value.Item2.Contains(x.Replace(" ", ""))))
                    definitions.Add(defintion.Value);
            }
            // Deferred query; it is enumerated again for each available parameter in the loop
            // below.
            var possibleParameters = definitions.SelectMany(x => x.Item2).Distinct();
            var customTypeDict = new Dictionary<string, string>();
            // Maps each definition's first identifier to the definition's data type,
            // case-insensitively. Identical pairs are merged by Distinct; the same identifier with
            // two different types makes ToDictionary throw.
            if (definitions.Count > 0)
                customTypeDict = definitions
                    .Where(item => item.Item2.Any()).Select(item => new
                    {
                        key = item.Item2.First(),
                        value = item.Item1.DataType
                    }).Distinct().ToDictionary(pair => pair.key, pair => pair.value, StringComparer.OrdinalIgnoreCase);
            // Only parameters whose space-stripped name is an identifier plus "_" are read, e.g.
            // "Flow_x" for identifier "Flow".
            foreach (var parameterName in availableParameters.Where(x => possibleParameters.Any((y => x.Replace(" ", "").StartsWith(y + "_")))))
            {
                var preUnitConversionParameterName = parameterName;

                // grab the parameter so we can save the string value off to a property 
                var parameter = _categoryHelper.GetParameter(container, preUnitConversionParameterName);
                if (parameter != null && parameter.Value != null)
                {
                    var noSpaceParameter = preUnitConversionParameterName.Replace(" ", "");
                    var parameterScopeIndex = noSpaceParameter.IndexOf("_", StringComparison.Ordinal);
                    // Text before the first underscore, e.g. "Flow_x" gives "Flow". A name with no
                    // underscore, or one starting with an underscore, is used whole.
                    var unscopedParameterName = parameterScopeIndex > 0
                        ? noSpaceParameter.Substring(0, parameterScopeIndex)
                        : noSpaceParameter;
                    // A string value is parsed only when it feeds a float formula. The name's type
                    // suffix is then rebuilt from the possibly changed Type, so the dictionary key
                    // below strips the right suffix.
                    if (customTypeDict.TryGetValue(unscopedParameterName, out string typeName) && typeName == "float" &&
                        parameter.Type == ParameterType.String)
                    {
                        ParseStringParameter(parameter);
                        preUnitConversionParameterName = parameterName
                            .RemoveTypeSuffix(ParameterType.String)
                            .AppendTypeSuffix(parameter.Type);
                    }
                    // Runs after parsing, so the conversion receives the numeric value and
                    // UnitType that ParseStringParameter may have set.
                    unitConversionMethod(parameter, _datasource);

                    if (parameter.IsCustom)
                    {
                        // Custom parameters are held apart under names stripped of custom suffix,
                        // type suffix and spaces.
                        customParameters[preUnitConversionParameterName
                                .RemoveCustomSuffix(parameter.IsCustom)
                                .RemoveTypeSuffix(parameter.Type)
                                .Replace(" ", "")] =
                            parameter.Value;
                        continue;
                    }
                    parameterDictionary[preUnitConversionParameterName.RemoveTypeSuffix(parameter.Type).Replace(" ", "")] =
                        parameter.Value;
                }
            }

            // A custom value fills a name only when no non-custom parameter produced the same
            // name, so non-custom values win on collision.
            foreach (var kvp in customParameters.Where(x => !parameterDictionary.ContainsKey(x.Key)))
            {
                parameterDictionary.Add(kvp.Key, kvp.Value);
            }

            foreach (var customProperty in definitions)
            {
                var property = new TypedProperty(customProperty.Item1.Name.CreateParameterKey(customProperty.Item1.DataType))
                {
                    DataType = customProperty.Item1.DataType,
                    DimensionType = customProperty.Item1.DimensionType != null ? customProperty.Item1.DimensionType.Description : null,
                    SourceParameterType = customProperty.Item1.PropertyGroup
                };

                var expression = GetCustomPropertyFormula(customProperty.Item1);
                var exp = new NCalc.Expression(expression)
                {
                    Parameters = parameterDictionary,
                    Options = NCalc.EvaluateOptions.IgnoreCase,
                };
                // A formula that fails to parse still produces a property, with a null value.
                if (exp.HasErrors())
                {
                    property.Value = default(object);
                }
                else
                {
                    exp.EvaluateFunction += OnEvaluateFunction;
                    exp.EvaluateParameter += OnEvaluateParameter;
                    try
                    {
                        property.Value = exp.Evaluate();
                        parameterDictionary[customProperty.Item1.Name.Replace(" ", "")] = property.Value;
                    }
                    catch (ArgumentException ex)
                    {
                        // Argument errors are logged at debug level and any other exception at
                        // trace level. In both cases the property gets a null value and the loop
                        // continues.
                        Logger.LogDebug(
                            "Cannot evaluate expression {0}, Error: {1}",
                            GetCustomPropertyFormula(customProperty.Item1), ex.ToString());
                        property.Value = default(object);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogTrace("Cannot evaluate expression {0}, Error: {1}",
                                        GetCustomPropertyFormula(customProperty.Item1),
                                        ex.ToString());
                        property.Value = default(object);
                    }
                }
                // Every selected definition yields exactly one property, whether or not evaluation
                // succeeded.
                properties.Add(property);
            }

            return properties;
        }

        public void ParseStringParameter(IParameter parameter)
        {
            // Only ParameterDto string parameters are changed, and they are changed in place:
            // Type, UnitType and Value are overwritten.
            if (parameter.Type != ParameterType.String || !(parameter is ParameterDto))
                return;
            var param = (ParameterDto)parameter;

            // URL-decoded and trimmed before any inspection.
            string val = System.Web.HttpUtility.UrlDecode((string)param.Value).Trim();
            // Both an apostrophe and a double quote mean feet and inches, e.g. "5' 6\"" becomes
            // 5.5 with UnitType Foot.
            if (val.Contains("'") && val.Contains("\"")) // feet inches
            {
                param.UnitType = "Foot";
                param.Type = ParameterType.Double;
                param.Value = ConvertFeetInches(val);
            }
            else
                if (val.Contains("E+"))  // dont parse scientific stuff
                return;
            else // try to get value and unit
            {
                // Splits at the last digit. For example "10 m³/h" gives value "10" and unit
                // "m³/h", because ³ is not a digit. That becomes 10 with UnitType "Cubic Meters
                // Per Hour". A value with no unit, or a unit not in the list, is left as a string.
                int lastNumber = val.LastIndexOfAny("0123456789".ToCharArray());
                if (lastNumber >= 0)
                {
                    string valString = val.Substring(0, lastNumber + 1).Trim();
                    string unitString = val.Substring(lastNumber + 1).Trim();
                    // Parsed with the invariant culture, so the decimal separator must be a
                    // period.
                    if (!string.IsNullOrEmpty(valString) && !string.IsNullOrEmpty(unitString) && acceptableUnits.Contains(unitString) &&
                        double.TryParse(valString, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedValue))
                    {
                        param.UnitType = acceptableUnitsNormalization[unitString];
                        param.Type = ParameterType.Double;
                        param.Value = parsedValue;
                    }
                }
            }
        }

        private double? ConvertFeetInches(string feetInchesDisplay)
        {
            // Feet are the text before the first apostrophe.
            int feetindex = feetInchesDisplay.IndexOf("'", StringComparison.Ordinal);
            if (double.TryParse(feetInchesDisplay.Substring(0, feetindex), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double feet))
            {
                // Takes the text between the apostrophe and the last character, expecting the inch
                // mark to be that last character. For "5' 6\"" this yields " 6", trimmed to "6".
                string inchString = feetInchesDisplay.Substring(feetindex + 1, feetInchesDisplay.Length - feetindex - 2).Trim();
                if (double.TryParse(inchString, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double inches))
                {
                    return feet + inches / 12;
                }
            }
            // Null when either the feet or the inch part fails to parse.
            return null;
        }

        /// <summary>
        /// Gets the formula for the supplied datasource.
        /// </summary>
        private string GetCustomPropertyFormula(CustomPropertyDefinition definition)
        {
            // Mirrors the constructor's filter, so the formula returned is the one that was
            // checked for being non-empty.
            if (_datasource != Datasource.Revit) return definition.AutoCadParameterTransform;

            return definition.RevitParameterTransform;
        }

        /// <summary>
        /// Function that checks for the exists function being called and performs the appropriate checks
        /// </summary>
        private static void OnEvaluateFunction(string name, NCalc.FunctionArgs args)
        {
            // exists(x) is true only when its first argument is a bare identifier present in that
            // argument's parameter dictionary; the identifier's value is never evaluated. Other
            // function names are left to NCalc.
            if (name == "exists")
            {
                args.Result = false;
                var parameter = args.Parameters[0].ParsedExpression as NCalc.Domain.Identifier;
                if (parameter != null && args.Parameters[0].Parameters.ContainsKey(parameter.Name))
                {
                    args.Result = true;
                }
            }
        }

        /// <summary>
        /// Function that performs custom pi calculation
        /// </summary>
        private static void OnEvaluateParameter(string name, NCalc.ParameterArgs args)
        {
            // Names are compared case-insensitively; pi yields Math.PI and null yields a null
            // value. Other names leave Result untouched.
            if (name.ToLowerInvariant() == "pi")
            {
                args.Result = Math.PI;
            }

            if (name.ToLowerInvariant() == "null")
            {
                args.Result = null;
            }
        }

        /// <summary>
        /// Get parameters from specified expression
        /// </summary>
        private static HashSet<string> GetParameters(string expression)
        {
            var parameters = new HashSet<string>();
            // Collects every identifier the formula reads by walking its whole parsed tree, so both
            // branches of ?: and both sides of && and || are recorded, as are identifiers nested
            // inside calls. An unparsable formula gives an empty set.
            var exp = new NCalc.Expression(expression);
            // ParsedExpression is read only after HasErrors has parsed the formula without error.
            if (!exp.HasErrors()) exp.ParsedExpression.Accept(new IdentifierCollector(parameters));

            return parameters;
        }

        /// <summary>
        /// Adds the name of every identifier in a parsed formula to a set; function names are not added.
        /// </summary>
        private class IdentifierCollector : NCalc.Domain.LogicalExpressionVisitor
        {
            private readonly HashSet<string> _names;
            public IdentifierCollector(HashSet<string> names) => _names = names;
            /// <summary>
            /// The base expression type contributes nothing; only the specific node overrides below
            /// walk children.
            /// </summary>
            public override void Visit(NCalc.Domain.LogicalExpression expression) { }
            public override void Visit(NCalc.Domain.TernaryExpression expression) { expression.LeftExpression.Accept(this); expression.MiddleExpression.Accept(this); expression.RightExpression.Accept(this); }
            public override void Visit(NCalc.Domain.BinaryExpression expression) { expression.LeftExpression.Accept(this); expression.RightExpression.Accept(this); }
            public override void Visit(NCalc.Domain.UnaryExpression expression) => expression.Expression.Accept(this);
            /// <summary>
            /// Literal values read no identifiers.
            /// </summary>
            public override void Visit(NCalc.Domain.ValueExpression expression) { }
            /// <summary>
            /// Only the arguments are walked, so identifiers inside calls such as exists(Width) are
            /// recorded.
            /// </summary>
            public override void Visit(NCalc.Domain.Function function) { foreach (var argument in function.Expressions) argument.Accept(this); }
            public override void Visit(NCalc.Domain.Identifier identifier) => _names.Add(identifier.Name);
        }



    }


}
