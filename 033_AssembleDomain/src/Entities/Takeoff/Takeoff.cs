/*
 * Turns filter rules into SQL condition fragments for takeoff queries, and defines the takeoff
 * tree entities those queries return. TakeoffFilter reads a FilterRule once in its constructor:
 * property, operator string, value, and scale/shift conversion. Each of its three FilterExpression
 * properties then formats the same condition in one of three ways: with no qualifier, with a table
 * prefix chosen from the column kind, or with the fixed alias D. SourceIdFilterExpressionGenerator
 * handles source-id rules separately, rewriting a numeric id through an IUniqueIdProvider chosen
 * at construction. TakeoffBase reads quantity, unit and naming data from its dynamic properties,
 * and TakeoffDetail takes its quantity from a field set by SetTakeoffQuantity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Assemble.Domain.Helpers;
using Assemble.Domain.Interfaces;

namespace Assemble.Domain.Entities.Takeoff
{
    /// <summary>
    /// Builds equality or inequality conditions on a source id. The left side is whatever the
    /// chosen provider's Id("D", 0) yields, wrapped in parentheses, so every expression property
    /// returns the same alias-D text.
    /// </summary>
    public class SourceIdFilterExpressionGenerator : IGenerateFilterExpression
    {
        /// <summary>
        /// Fixed in the constructor and used twice: to transform the filter value and to render the
        /// column expression.
        /// </summary>
        private readonly IUniqueIdProvider _idProvider;
        private readonly FilterOperation _filterOperation;
        private readonly string _value;

        /// <summary>
        /// The operator is mapped through TakeoffFilter.GetFilterOperationFromString, which throws
        /// InvalidOperationException for unknown operators, so a bad rule fails here rather than
        /// when the expression is read. A value that parses as long is rewritten by the provider's
        /// TransformId together with the catalog's model version id. Any other value keeps the
        /// catalog's provider.
        /// </summary>
        public SourceIdFilterExpressionGenerator(IModelVersionColumnCatalog columnCatalog, FilterRule rule)
        {
            var modelVersionId = columnCatalog.ModelVersionId;
            _filterOperation = TakeoffFilter.GetFilterOperationFromString(rule.Operator);
            _value = rule.Value == TakeoffFilter.NullValue ? rule.Value : "NULL";
            if (long.TryParse(rule.Value, out var id))
            {
                if (columnCatalog.IsMergedModel)
                {
                    // For a merged model, an id counts as already carrying the model version when
                    // its decimal digits begin with the version's digits. With version 12, id
                    // 12345 matches and gets MergedAssembleIdProvider. Id 9 (too short) or 31245
                    // (differs at index 0) gets DefaultAssembleIdProvider. The length test runs
                    // first so digits[index] stays in range.
                    var digits = id.ToString().ToCharArray().ToList();
                    var modelDigits = modelVersionId.ToString().ToCharArray();
                    if (digits.Count < modelDigits.Length || modelDigits.Where((t, index) => t != digits[index]).Any())
                    {
                        _idProvider = new DefaultAssembleIdProvider();
                    }
                    else
                    {
                        _idProvider = new MergedAssembleIdProvider();
                    }
                }
                else
                {
                    // Unmerged models use the catalog's own provider unchanged.
                    _idProvider = columnCatalog.UniqueIdProvider;
                }

                // The numeric value is replaced by the transformed id, so the SQL compares against
                // the provider's form of the id rather than the typed text.
                _value = _idProvider.TransformId(id, modelVersionId).ToString();
            }
            else
            {
                _idProvider = columnCatalog.UniqueIdProvider;
            }
        }

        private string GetExpression(string operation, string value)
        {
            return string.Format("({0}) {1} {2}", _idProvider.Id("D", 0), operation, value);
        }
        private string GetExpression(string operation, string value, string alias)
        {
            return string.Format("({0}) {1} {2}", _idProvider.Id(alias, 0), operation, value);
        }

        public string FilterExpression
        {
            get
            {
                // A value equal to the blank marker turns the comparison into IS NULL or IS NOT
                // NULL instead of a literal comparison.
                var isNulLCheck = _value == "(blank)";
                switch (_filterOperation)
                {
                    case FilterOperation.IsEqualTo:
                        return isNulLCheck ? GetExpression("IS", "NULL") : GetExpression("=", _value);
                    case FilterOperation.IsNotEqualTo:
                        return isNulLCheck ? GetExpression("IS NOT", "NULL") : GetExpression("<>", _value);
                    // Any other operation, such as "like" mapped to Contains, throws
                    // ArgumentOutOfRangeException, and only when the expression is read.
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Both variants return the unprefixed expression, which already qualifies the id with
        /// alias D.
        /// </summary>
        public string FilterExpressionWithPrefixes
        {
            get { return FilterExpression; }
        }

        public string FilterExpressionWithAlias
        {
            get { return FilterExpressionWithPrefixes; }
        }

        /// <summary>
        /// Only equality operations produce an expression here, so this is constant true.
        /// </summary>
        public bool HasEqualityOperation
        {
            get { return true; }
        }
    }

    /// <summary>
    /// A Query that additionally carries category information.
    /// </summary>
    public class SyncQuery : Query
    {
        public IEnumerable<CategoryInfo> CategoryInfos { get; set; }
    }

    /// <summary>
    /// Base for takeoff tree nodes. Most values come from named dynamic properties through the
    /// indexer. Every quantity-derived member goes through the virtual TakeoffQuantityProperty, so
    /// a subclass can replace the quantity source in one place.
    /// </summary>
    public abstract class TakeoffBase : DynamicPropertiesObject, ITakeoff, ITreeNodeGetInfo, IUnitReplaceable
    {
        public abstract TakeoffType TakeoffType { get; }

        public virtual string TakeoffProperty { get; set; }

        public virtual decimal? TakeoffQuantity
        {
            get
            {
                // Read once into a local so the null check and the access use the same object.
                var takeoffQuantity = TakeoffQuantityProperty;
                return takeoffQuantity != null ? takeoffQuantity.Value : (decimal?)null;
            }
        }

        public virtual Unit TakeoffUnit
        {
            get
            {
                var takeoffQuantity = TakeoffQuantityProperty;
                return takeoffQuantity != null ? takeoffQuantity.DisplayUnit : null;
            }
        }

        public virtual TakeoffQuantity TakeoffQuantityProperty
        {
            // The indexer result is cast with as, so anything that is not a TakeoffQuantity gives
            // null, and the quantity-derived members then return null or empty.
            get { return this["TakeoffQuantityValue"] as TakeoffQuantity; }
        }

        public virtual string TakeoffUnitNameAndAbbreviation
        {
            // Combines dimension description and abbreviation. A unit with dimension Length and
            // abbreviation m gives "Length (m)"; no unit gives an empty string.
            get { return TakeoffUnit == null ? string.Empty : TakeoffUnit.DimensionType.Description + " (" + TakeoffUnit.Abbreviation + ")"; }
        }

        public virtual string TakeoffUnitAbbreviation
        {
            get { return TakeoffUnit == null ? string.Empty : TakeoffUnit.Abbreviation; }
        }

        /// <summary>
        /// These flags compare the concrete TakeoffType; a Detail node answers false to all three.
        /// </summary>
        public bool IsGroup
        {
            get { return TakeoffType == TakeoffType.Group; }
        }

        public bool IsInstance
        {
            get { return TakeoffType == TakeoffType.Instance; }
        }

        public bool IsItem
        {
            get { return TakeoffType == TakeoffType.Item; }
        }

        public virtual string AssembleName
        {
            get
            {
                var assembleName = this["Name"];
                // A null Name value is returned as an empty string, so the getter never yields
                // null.
                return assembleName.Value ?? string.Empty;
            }
            set { this["Name"].Value = value; }
        }

        public virtual object Id { get; set; }

        /// <summary>
        /// Source specific ID e.g. Navis Object Number
        /// </summary>
        public virtual string SourceSpecificDisplayId { get; set; }

        public IEnumerable<TakeoffBase> Children { get; set; }

        public virtual bool HasChildren
        {
            // A null Children and an empty sequence both count as no children; Any() looks at most
            // at one element.
            get { return Children != null && Children.Any(); }
        }

        public string CategoryName
        {
            get
            {
                Property cn;
                // TryGetPropertyValue is used so a node without a CategoryName property yields an
                // empty string instead of failing.
                return Properties.TryGetPropertyValue("CategoryName", out cn) ? cn.Value : string.Empty;
            }
        }

        public int? VersionId
        {
            get { return this["ModelVersionId"].Value; }
        }

        public string CategoryFamilyType
        {
            get
            {
                // Names are passed to AddPropertyToList in the order category, family, type, and
                // whatever it adds is joined with " : ". Three entries A, B and C give "A : B :
                // C".
                var propList = new List<string>();
                AddPropertyToList("CategoryName", propList);
                AddPropertyToList("FamilyName", propList);
                AddPropertyToList("TypeName", propList);
                return string.Join(" : ", propList);
            }
        }

        public virtual bool HasUnit
        {
            get { return TakeoffUnit != null; }
        }

        /// <summary>
        /// Returns the units in which this instance can be represented as determined
        /// by its property definition. If this return null then no such reconfiguration
        /// is possible.
        /// </summary>
        public virtual Unit ReplaceableUnit
        {
            get
            {
                // Delegates to the quantity, and is null when no TakeoffQuantity is present.
                var takeoffQuantity = TakeoffQuantityProperty;
                return takeoffQuantity != null ? takeoffQuantity.ReplaceableUnit : null;
            }
        }

        public virtual Unit DisplayUnit
        {
            get
            {
                // Yields the same DisplayUnit that TakeoffUnit returns; both read
                // TakeoffQuantityProperty.
                var takeoffQuantity = TakeoffQuantityProperty;
                return takeoffQuantity != null ? takeoffQuantity.DisplayUnit : null;
            }
        }

        public virtual string TreeNodePath { get; set; }

        /// <summary>
        /// Item nodes are named by their TypeName, falling back to "Not Assigned" when it is null;
        /// every other type uses AssembleName.
        /// </summary>
        public string GetNodeName()
        {
            switch (TakeoffType)
            {
                case TakeoffType.Item:
                    return this["TypeName"].Value ?? "Not Assigned";
                default:
                    return AssembleName;
            }
        }
    }

    /// <summary>
    /// A Detail node whose quantity lives in a field instead of the dynamic TakeoffQuantityValue
    /// property. Overriding TakeoffQuantityProperty redirects TakeoffQuantity, TakeoffUnit,
    /// DisplayUnit, ReplaceableUnit and HasUnit to that field.
    /// </summary>
    public class TakeoffDetail : TakeoffBase
    {
        private TakeoffQuantity _takeoffQuantity;
        public string DisplayName { get; set; }

        public string Format { get; set; }

        /// <summary>
        /// True if this detail is of type TakeoffQuantity
        /// </summary>
        public bool IsActiveTakeoffQuantity { get; set; }

        public override TakeoffType TakeoffType
        {
            get { return TakeoffType.Detail; }
        }

        public override TakeoffQuantity TakeoffQuantityProperty
        {
            get
            {
                return _takeoffQuantity;
            }
        }

        /// <summary>
        /// Must be called before AssembleName is read, since that getter dereferences the quantity
        /// without a null check.
        /// </summary>
        public void SetTakeoffQuantity(TakeoffQuantity takeoffQuantity)
        {
            _takeoffQuantity = takeoffQuantity;
        }

        /// <summary>
        /// Only the getter is overridden. The inherited setter still writes the Name dynamic
        /// property, which this getter does not read.
        /// </summary>
        public override string AssembleName
        {
            get { return TakeoffQuantityProperty.Name; }
        }
    }

    public class TakeoffEdit
    {
        /// <summary>
        /// Properties starts as an empty list so callers can add values without a null check.
        /// </summary>
        public TakeoffEdit()
        {
            Properties = new List<MutableTakeoffValue>();
        }

        public string Title { get; set; }

        public long? Id { get; set; }

        /// <summary>
        /// Source specific ID e.g. Navis Object Number
        /// </summary>
        public string SourceSpecificDisplayId { get; set;}

        /// <summary>
        /// Prefers the source-specific id, then the numeric Id as text, and returns null when
        /// neither is set.
        /// </summary>
        public string DisplayId
        {
            get
            {
                if (SourceSpecificDisplayId != null)
                {
                    return SourceSpecificDisplayId;
                }
                return Id.HasValue ? Id.ToString() : null;
            }
        }

        public int NumberInstances { get; set; }

        public IList<MutableTakeoffValue> Properties { get; set; }

        public bool HasAdvancedEditing { get; set; }
    }

    /// <summary>
    /// Captures one FilterRule and renders it as a SQL condition in three shapes. FilterExpression
    /// uses bare bracketed column names. FilterExpressionWithPrefixes qualifies columns by
    /// TablePrefix and rewrites CategoryName to Name. FilterExpressionWithAlias qualifies columns
    /// by D.
    /// </summary>
    public class TakeoffFilter : IGenerateFilterExpression
    {
        /// <summary>
        /// When true, numeric comparisons also match rows whose column is NULL.
        /// </summary>
        public bool AllowNumericNulls { get; private set; }
        /// <summary>
        /// SetRoundingPrecision runs on the raw value; if the value is null or not a number,
        /// RoundingPrecision stays 0. Unknown operators throw InvalidOperationException here.
        /// Prefixes default to C, D, Q and AC, and can be replaced before an expression is read.
        /// </summary>
        public TakeoffFilter(FilterRule rule, IEnumerable<Entities.Schema.ColumnInfo> assemblyCodeColumns, bool isNumeric = false, bool isQuantity = false, bool isDateTime = false, bool allowNumericNulls = false)
        {
            PropertyName = rule.Property;
            Value = rule.Value;
            SetRoundingPrecision(rule.Value);
            FilterOperation = GetFilterOperationFromString(rule.Operator);
            IsNumeric = isNumeric;
            IsQuantity = isQuantity;
            IsDateTime = isDateTime;
            CategoryPrefix = "C";
            DataPrefix = "D";
            QuantityPrefix = "Q";
            AssemblyCodePrefix = "AC";
            AssemblyCodeColumns = assemblyCodeColumns;
            Scale = rule.Scale;
            Shift = rule.Shift;
            Convert = rule.Convert;
            AllowNumericNulls = allowNumericNulls;
        }

        public string PropertyName { get; private set; }
        public string CategoryPrefix { get; set; }
        public string DataPrefix { get; set; }
        public string QuantityPrefix { get; set; }
        public string AssemblyCodePrefix { get; set; }
        public bool IsNumeric { get; private set; }
        public bool IsQuantity { get; private set; }
        public bool IsDateTime { get; private set; }
        public string Value { get; private set; }
        public FilterOperation FilterOperation { get; set; }
        public int RoundingPrecision { get; set; }
        /// <summary>
        /// When Convert is set, rounded numeric comparisons apply column*Scale + Shift before
        /// rounding.
        /// </summary>
        public bool Convert { get; set; }
        public double Scale { get; set; }
        public double Shift { get; set; }
        public IEnumerable<Entities.Schema.ColumnInfo> AssemblyCodeColumns { get; set; }

        private void SetRoundingPrecision(string value)
        {
            if (value == null)
            {
                return;
            }

            decimal cleansedValue;

            // Group separators are stripped first, so "1,234.5" parses as 1234.5 and yields scale
            // 1.
            var valueParsed = decimal.TryParse(WithoutNumberGroupSeparators(value), NumberStyles.Float,
                CultureInfo.InvariantCulture, out cleansedValue);

            if (valueParsed)
            {
                // On little-endian platforms, byte 2 of the decimal's flags word is its scale, the
                // count of digits after the point. "3.14159" gives 5, while "7" gives 0.
                var bits = decimal.GetBits(cleansedValue);

                // Get number of decimal places in the 'cleansed' numerical value and have a minimum of 2 decimal places (rounding view value is used as well)
                RoundingPrecision = Math.Max((int)BitConverter.GetBytes(bits[3])[2], 2);
            }
        }

        /// <summary>
        /// isBlank and isNotBlank map to the same operations as equals and notEquals; the blank
        /// test itself is chosen later by Value being NullValue. Any other string, including null,
        /// throws InvalidOperationException.
        /// </summary>
        public static FilterOperation GetFilterOperationFromString(string operation)
        {
            switch (operation)
            {
                case "is":
                case "isBlank":
                case "equals":
                    return FilterOperation.IsEqualTo;
                case "isNot":
                case "notEquals":
                case "isNotBlank":
                    return FilterOperation.IsNotEqualTo;
                case "like":
                    return FilterOperation.Contains;
                case "lessThan":
                    return FilterOperation.IsLessThan;
                case "greaterThan":
                    return FilterOperation.IsGreaterThan;
                case "lessThanOrEqual":
                    return FilterOperation.IsLessOrEqualTo;
                case "greaterThanOrEqual":
                    return FilterOperation.IsGreaterOrEqualTo;
                case "notLike":
                    return FilterOperation.DoesNotContain;
                default:
                    throw new InvalidOperationException("Filter operation not known: " + operation);
            }
        }

        /// <summary>
        /// False for the four range comparisons, true for equality and contains operations.
        /// </summary>
        public bool HasEqualityOperation
        {
            get
            {
                switch (FilterOperation)
                {
                    case FilterOperation.IsLessThan:
                    case FilterOperation.IsLessOrEqualTo:
                    case FilterOperation.IsGreaterThan:
                    case FilterOperation.IsGreaterOrEqualTo:
                        return false;
                    default:
                        return true;
                }
            }
        }

        /// <summary>
        /// In the first two formats and the null-aware ones, {0} is the escaped column, {1} the SQL
        /// operator, {2} the value and {3} the alias prefix such as "D." or empty. Text values go
        /// in an N'' Unicode literal; numeric ones are unquoted.
        /// </summary>
        private const string StringExpressionFormat = @"{3}[{0}] {1} N'{2}'";
        private const string NumericExpressionFormat = @"{3}[{0}] {1} {2}";
        private const string DateExpressionFormat = @"{0} {1} '{2}'";
        private const string NumericCastFormat = @"CAST({1}[{0}] as float)";
        private const string NumericCastConversionFormat = @"(CAST({1}[{0}] as float)*{2} + {3})";
        private const string DateCastFormat = @"CAST({1}[{0}] as date)";
        /// <summary>
        /// Here {0} is the cast, possibly converted, column text and {3} the RoundingPrecision.
        /// </summary>
        private const string RoundedNumericExpressionFormat = @"Round({0},{3}) {1} {2}";
        /// <summary>
        /// Filter value marking blank; equality operations then become NULL checks instead of
        /// comparisons.
        /// </summary>
        public const string NullValue = @"(blank)";
        private const string IncludeNullsFormat = @"({2}[{0}] IS NULL OR {1})";
        private const string NumericWithNullsExpressionFormat = @"({3}[{0}] IS NULL OR {3}[{0}] {1} {2})";

        /// <summary>
        /// Blank checks on numeric or quantity columns test only NULL, while text columns also
        /// treat '' as blank. Not-equal on a real value is wrapped in "[col] IS NULL OR ..." so
        /// rows without a value still count as not equal. Range operations throw
        /// InvalidOperationException on text columns, and Contains throws on numeric ones.
        /// </summary>
        public string FilterExpression
        {
            get
            {
                switch (FilterOperation)
                {
                    case FilterOperation.IsEqualTo:
                        return Value == NullValue
                            ? IsNumeric || IsQuantity ? string.Format("([{0}] IS NULL)", ColumnName) : string.Format("([{0}] IS NULL OR [{0}] = '')", ColumnName)
                            : GetExpression("=", true);
                    // Passing IsNumeric as roundNumeric rounds numeric not-equal comparisons the
                    // same way as equality.
                    case FilterOperation.IsNotEqualTo:
                        return Value == NullValue
                            ? IsNumeric || IsQuantity ? string.Format("([{0}] IS NOT NULL)", ColumnName) : string.Format("([{0}] IS NOT NULL AND [{0}] <> '')", ColumnName)
                            : String.Format("([{0}] IS NULL OR {1})", ColumnName, GetExpression("<>", IsNumeric));
                    // Range operators need a numeric or date column; the check throws before any
                    // text is built.
                    case FilterOperation.IsLessThan:
                        CheckNumericOrDateTime();
                        return GetExpression("<", true);
                    case FilterOperation.IsLessOrEqualTo:
                        CheckNumericOrDateTime();
                        return GetExpression("<=", true);
                    case FilterOperation.IsGreaterThan:
                        CheckNumericOrDateTime();
                        return GetExpression(">", true);
                    case FilterOperation.IsGreaterOrEqualTo:
                        CheckNumericOrDateTime();
                        return GetExpression(">=", true);
                    case FilterOperation.Contains:
                        CheckString();
                        return GetContainsExpression("LIKE");
                    case FilterOperation.DoesNotContain:
                        CheckString();
                        return IsNumeric ? GetContainsExpression("NOT LIKE") : String.Format("([{0}] IS NULL OR {1})", ColumnName, GetContainsExpression("NOT LIKE"));

                    default:
                        throw new ArgumentOutOfRangeException();
                }

            }
        }

        /// <summary>
        /// Same cases as FilterExpression, but columns are qualified by TablePrefix, and text-style
        /// results pass through CorrectCategoryNameReference. A blank test on CategoryName becomes
        /// "(C.[Name] IS NULL OR C.[Name] = '')". Numeric blank tests skip that rewrite.
        /// </summary>
        public string FilterExpressionWithPrefixes
        {
            get
            {
                switch (FilterOperation)
                {
                    case FilterOperation.IsEqualTo:
                        return Value == NullValue
                            ? (IsNumeric || IsQuantity) ? string.Format("({1}.[{0}] IS NULL)", ColumnName, TablePrefix) : CorrectCategoryNameReference(String.Format("({1}.[{0}] IS NULL OR {1}.[{0}] = '')", ColumnName, TablePrefix))
                            : GetExpressionWithPrefix("=", true);
                    case FilterOperation.IsNotEqualTo:
                        return Value == NullValue
                            ? (IsNumeric || IsQuantity) ? string.Format("({1}.[{0}] IS NOT NULL)", ColumnName, TablePrefix) : CorrectCategoryNameReference(String.Format("({1}.[{0}] IS NOT NULL AND {1}.[{0}] <> '')", ColumnName, TablePrefix))
                            : CorrectCategoryNameReference(String.Format("({1}.[{0}] IS NULL OR {2})", ColumnName, TablePrefix, GetExpressionWithPrefix("<>", IsNumeric)));
                    case FilterOperation.IsLessThan:
                        CheckNumericOrDateTime();
                        return GetExpressionWithPrefix("<", true);
                    case FilterOperation.IsLessOrEqualTo:
                        CheckNumericOrDateTime();
                        return GetExpressionWithPrefix("<=", true);
                    case FilterOperation.IsGreaterThan:
                        CheckNumericOrDateTime();
                        return GetExpressionWithPrefix(">", true);
                    case FilterOperation.IsGreaterOrEqualTo:
                        CheckNumericOrDateTime();
                        return GetExpressionWithPrefix(">=", true);
                    case FilterOperation.Contains:
                        CheckString();
                        return GetContainsExpressionWithPrefix("LIKE");
                    case FilterOperation.DoesNotContain:
                        CheckString();
                        return IsNumeric ? GetContainsExpressionWithPrefix("NOT LIKE") : CorrectCategoryNameReference(String.Format("({1}.[{0}] IS NULL OR {2})", ColumnName, TablePrefix, GetContainsExpressionWithPrefix("NOT LIKE")));

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Same cases again, using the fixed alias D regardless of TablePrefix and without the
        /// CategoryName rewrite.
        /// </summary>
        public string FilterExpressionWithAlias
        {
            get
            {
                switch (FilterOperation)
                {
                    case FilterOperation.IsEqualTo:
                        return Value == NullValue
                            ? (IsNumeric || IsQuantity) ? string.Format("(D.[{0}] IS NULL)", ColumnName) : String.Format("(D.[{0}] IS NULL OR D.[{0}] = '')", ColumnName)
                            : GetExpressionWithAlias("=", true);
                    case FilterOperation.IsNotEqualTo:
                        return Value == NullValue
                            ? (IsNumeric || IsQuantity) ? string.Format("(D.[{0}] IS NOT NULL)", ColumnName) : String.Format("(D.[{0}] IS NOT NULL AND D.[{0}] <> '')", ColumnName)
                            : String.Format("(D.[{0}] IS NULL OR {1})", ColumnName, GetExpressionWithAlias("<>", IsNumeric));
                    case FilterOperation.IsLessThan:
                        CheckNumericOrDateTime();
                        return GetExpressionWithAlias("<", true);
                    case FilterOperation.IsLessOrEqualTo:
                        CheckNumericOrDateTime();
                        return GetExpressionWithAlias("<=", true);
                    case FilterOperation.IsGreaterThan:
                        CheckNumericOrDateTime();
                        return GetExpressionWithAlias(">", true);
                    case FilterOperation.IsGreaterOrEqualTo:
                        CheckNumericOrDateTime();
                        return GetExpressionWithAlias(">=", true);
                    case FilterOperation.Contains:
                        CheckString();
                        return GetContainsExpressionWithAlias("LIKE");
                    case FilterOperation.DoesNotContain:
                        CheckString();
                        return IsNumeric ? GetContainsExpressionWithAlias("NOT LIKE") : String.Format("(D.[{0}] IS NULL OR {1})", ColumnName, GetContainsExpressionWithAlias("NOT LIKE"));

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Precedence: a property listed among AssemblyCodeColumns gets AC even if it is a
        /// quantity. Otherwise quantities get Q, CategoryName gets C, and everything else gets D.
        /// AssemblyCodeColumns must be non-null.
        /// </summary>
        public string TablePrefix
        {
            get
            {
                if (AssemblyCodeColumns.Any(column => column.Name == PropertyName))
                {
                    return AssemblyCodePrefix;
                }
                if (IsQuantity)
                {
                    return QuantityPrefix;
                }
                return PropertyName == "CategoryName" ? CategoryPrefix : DataPrefix;
            }
        }

        /// <summary>
        /// Closing brackets are doubled so the name stays inside its [ ] quoting: a]b becomes
        /// [a]]b]. Null stays null.
        /// </summary>
        private string ColumnName
        {
            get { return PropertyName == null ? null : PropertyName.Replace("]", "]]"); }
        }

        /// <summary>
        /// Wraps the value in % on both sides. Operation LIKE and value ab'c give [col] LIKE
        /// N'%ab''c%'.
        /// </summary>
        private string GetContainsExpression(string operation)
        {
            return string.Format(StringExpressionFormat, ColumnName, operation, string.Format("%{0}%", SqlFriendlyValue), string.Empty);
        }

        private string GetContainsExpressionWithPrefix(string operation)
        {
            return CorrectCategoryNameReference(GetContainsExpressionWithAlias(operation, TablePrefix));
        }

        /// <summary>
        /// Prepends the alias and a dot to the unprefixed form, giving D.[col] LIKE N'%v%'.
        /// </summary>
        private string GetContainsExpressionWithAlias(string operation, string alias = "D")
        {
            return string.Format("{0}.{1}", alias, GetContainsExpression(operation));
        }

        private void CheckNumericOrDateTime()
        {
            if (!IsNumeric && !IsDateTime)
            {
                throw new InvalidOperationException("Cannot apply this operation to a non-numeric or date field.");
            }
        }

        private void CheckString()
        {
            if (IsNumeric)
            {
                throw new InvalidOperationException("Cannot apply this operation to a numeric field.");
            }
        }

        /// <summary>
        /// Rounded numeric comparisons apply only when the column is numeric, rounding is requested
        /// and the property is not SourceId; PropertyName must be non-null on that path. With
        /// Convert, prefix D., Scale 0.3048, Shift 0, operator &lt;, value 10.5 and precision 2,
        /// the result is Round((CAST(D.[Length] as float)*0.3048 + 0),2) &lt; 10.5. With
        /// AllowNumericNulls it is wrapped as (D.[Length] IS NULL OR ...).
        /// </summary>
        private string GetExpression(string operation, bool roundNumeric = false, string alias = null)
        {
            // An alias becomes a "D."-style prefix; a null or blank alias means no qualifier.
            var prefix = !string.IsNullOrWhiteSpace(alias) ? string.Format("{0}.", alias) : string.Empty;
            if (IsNumeric && roundNumeric && !PropertyName.Equals("SourceId"))
            {
                if (Convert)
                {
                    // Scale and Shift are formatted with the invariant culture so the SQL numbers
                    // always use a dot as decimal separator.
                    return AllowNumericNulls
                               ? string.Format(IncludeNullsFormat, ColumnName,
                                               string.Format(RoundedNumericExpressionFormat,
                                                             string.Format(CultureInfo.InvariantCulture,
                                                                           NumericCastConversionFormat, ColumnName,
                                                                           prefix, Scale, Shift), operation, SqlFriendlyValue,
                                                             RoundingPrecision), prefix)
                               : string.Format(RoundedNumericExpressionFormat,
                                               string.Format(CultureInfo.InvariantCulture, NumericCastConversionFormat,
                                                             ColumnName, prefix, Scale, Shift), operation, SqlFriendlyValue,
                                               RoundingPrecision);
                }
                return AllowNumericNulls
                           ? string.Format(IncludeNullsFormat, ColumnName,
                                           string.Format(RoundedNumericExpressionFormat, string.Format(NumericCastFormat, ColumnName, prefix), operation, SqlFriendlyValue
                                                         , RoundingPrecision), prefix)
                           : string.Format(RoundedNumericExpressionFormat, string.Format(NumericCastFormat, ColumnName, prefix), operation, SqlFriendlyValue, RoundingPrecision);
            }
            // Date columns are cast to date and compared with the value as a quoted literal.
            if (IsDateTime)
            {
                return String.Format(DateExpressionFormat, String.Format(DateCastFormat, ColumnName, prefix), operation, SqlFriendlyValue);
            }
            // Remaining cases are an unrounded numeric comparison, optionally also matching NULL,
            // or a quoted Unicode string comparison.
            return string.Format(IsNumeric ? AllowNumericNulls ? NumericWithNullsExpressionFormat : NumericExpressionFormat : StringExpressionFormat, ColumnName,
                                 operation, SqlFriendlyValue, prefix);
        }

        private string GetExpressionWithPrefix(string operation, bool roundNumeric = false)
        {
            // Uses TablePrefix as the alias, then rewrites CategoryName to Name.
            return CorrectCategoryNameReference(GetExpressionWithAlias(operation, roundNumeric, TablePrefix));
        }

        private string GetExpressionWithAlias(string operation, bool roundNumeric = false, string alias = "D")
        {
            return GetExpression(operation, roundNumeric, alias);
        }

        /// <summary>
        /// Numeric values lose group separators and must parse as a double, otherwise the literal
        /// NULL is used: "1,250" gives 1250 and "abc" gives NULL. Text values have single quotes
        /// doubled for the N'' literal. A null value gives empty text.
        /// </summary>
        private string SqlFriendlyValue
        {
            get
            {
                if (Value != null)
                {
                    if (IsNumeric)
                    {
                        var numericValue = WithoutNumberGroupSeparators(Value);
                        double parsedValue;
                        return double.TryParse(numericValue, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedValue) ? numericValue : "NULL";
                    }
                    return Value.Replace("'", "''");
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Finds the first character that is not a digit or sign. If it is a decimal point or
        /// exponent marker, the string is returned unchanged; otherwise every occurrence of that
        /// character is removed. "1,234,567" becomes 1234567 and "1 234.5" becomes 1234.5, while
        /// "1.234,5" is left as is because '.' comes first.
        /// </summary>
        private static string WithoutNumberGroupSeparators(string numericString)
        {
            if (numericString == null)
            {
                return null;
            }

            foreach (var c in numericString)
            {
                if (!char.IsDigit(c) && c != '-' && c != '+')
                {
                    return c == '.' || c == 'e' || c == 'E' ? numericString : numericString.Replace(new String(c, 1), "");
                }
            }

            return numericString;
        }
 
        /// <summary>
        /// Replaces every occurrence of CategoryName in the whole string, including inside value
        /// literals.
        /// </summary>
        public static string CorrectCategoryNameReference(string str)
        {
            return str.Replace("CategoryName", "Name");
        }
    }
}
