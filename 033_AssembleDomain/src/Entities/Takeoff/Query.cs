/*
 * Holds the settings of one takeoff query: grouping, extra columns, filters, rule sets, federated
 * filters, pivot and temp-table switches, and the ids the query targets. Setting
 * AdditionalFederatedColumns derives AdditionalColumns and a per-column set of types. Setting
 * either column list clears two lazy hash sets, which EnsureColumnsHashesPopulated rebuilds on the
 * next column check. GetWhereClauseGenerator picks a rule-based generator when the RuleSet has
 * rules. Otherwise it builds takeoff filters from the effective filters, which, with federated
 * filters, merge global and per-version filters and are cached per model version id. Clone copies
 * the settings set in its initializer into a new Query.
 */
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Assemble.Domain.Entities.Schema;
using Assemble.Common.Extensions;

namespace Assemble.Domain.Entities.Takeoff {
    public class Query : ICloneable {
        private GroupSpecification _groupSpecification;
        private IEnumerable<string> _additionalColumns;
        private IEnumerable<FederatedColumn> _additionalFederatedColumns;
        private IEnumerable<FilterRule> _filters;
        private VarianceFilter _varianceFilter;

        /// <summary>
        /// Merged filter lists built by GetEffectiveFilters, keyed by model version id; entries are
        /// added but never removed, so a version's list is built once per query.
        /// </summary>
        IDictionary<int, List<FilterRule>> _cachedEffectiveFilterLists = new Dictionary<int, List<FilterRule>>();
        /// <summary>
        /// Grouping field names plus additional columns; null means EnsureColumnsHashesPopulated
        /// must rebuild it.
        /// </summary>
        protected HashSet<string> _allExtraColumns;
        protected Dictionary<string, HashSet<string>> _additionalColumnTypes;

        /// <summary>
        /// Additional columns that are not grouping fields; null means it must be rebuilt.
        /// </summary>
        protected HashSet<string> _extraColumns;
        /// <summary>
        /// Names registered through AddTempTable, kept in call order with duplicates.
        /// </summary>
        readonly List<string> _tempTables = new List<string>();

        HashSet<string> _alreadyAddedFields = new HashSet<string>();

        IUniqueIdProvider _uniqueIdProvider;

        public QueryType QueryType { get; set; }
        public bool ExcludeQuantities { get; set; }

        public bool AllowGroupRollup { get; set; }

        public bool AllowGroupRollupStrings { get; set; }

        /// <summary>
        /// The CTE pivot is the fallback when neither of the other two pivot modes is on.
        /// </summary>
        public bool UseSccCtePivot => !UseSccTvpPivot && !UseSccTempTablePivot;

        bool _useSccTvpPivot;

        public bool UseSccTvpPivot {
            // The temp-table pivot wins: while it is on, this reads false whatever was stored, so
            // exactly one of the three pivot properties is true at any time.
            get { return !UseSccTempTablePivot && _useSccTvpPivot; }
            set { _useSccTvpPivot = value; }
        }

        public bool UseSccTempTablePivot { get; set; }

        public bool TurnOffCurtainWallGhostFilter { get; set; }
        public bool UseTempTableForDataTree { get; set; }

        public bool UseTempTables { get; set; }

        /// <summary>
        /// Returns the name it was given, so a caller can register a table and use its name in one
        /// expression.
        /// </summary>
        public string AddTempTable(string tableName) {
            _tempTables.Add(tableName);
            return tableName;
        }

        public IEnumerable<string> TempTables => _tempTables;

        public virtual IUniqueIdProvider UniqueIdProvider {
            get {
                // With no provider assigned, each read creates a new DefaultAssembleIdProvider;
                // the fallback is not stored.
                return _uniqueIdProvider ?? new DefaultAssembleIdProvider();
            }
            set { _uniqueIdProvider = value; }
        }

        public int? AssemblyCodeProjectId { get; set; }
        public virtual int AssemblyCodeMaxLevel { get; set; }

        public string AssemblyCodePivotTableName {
            get {
                // For example, project id 42 gives "Project42", and no project id gives
                // "[Default]".
                return !AssemblyCodeProjectId.HasValue ? "[Default]" : "Project" + AssemblyCodeProjectId;
            }
        }

        public Func<IEnumerable<FilterRule>, IModelVersionColumnCatalog, IEnumerable<FilterRule>> FilterRuleConverter { get; set; }

        /// <summary>
        /// Rebuilds only the sets that are null. For example, grouping fields {A,B} and additional
        /// columns {B,C} give all extra columns {A,B,C} and extra columns {C}.
        /// </summary>
        protected virtual void EnsureColumnsHashesPopulated() {
            if (_allExtraColumns == null || _extraColumns == null) {

                var groupingFields = this.GroupSpecification.GroupByFieldsAndValues.Select(f => f.Item1).ToList();

                if (_allExtraColumns == null)
                    _allExtraColumns = new HashSet<string>(groupingFields.Concat(this.AdditionalColumns).Distinct());
                if (_extraColumns == null)
                    _extraColumns = new HashSet<string>(AdditionalColumns.Except(groupingFields));
            }
        }

        public HashSet<string> AlreadyAddedFields {
            get => _alreadyAddedFields;
            set => _alreadyAddedFields = value;
        }

        /// <summary>
        /// With includeGroupColumns false, a grouping field that is also an additional column is
        /// not found.
        /// </summary>
        public bool ContainsExtraColumns(string columnName, bool includeGroupColumns = true) {
            EnsureColumnsHashesPopulated();
            return includeGroupColumns ? _allExtraColumns.Contains(columnName) : _extraColumns.Contains(columnName);
        }

        public bool ContainsAssemblyCodeLevels {
            get {
                EnsureColumnsHashesPopulated();
                // An index of 0 means the column name starts with the assembly code level prefix.
                return _allExtraColumns.Any(s => s.IndexOf(Constants.AssemblyCodeLevelPropertyNamePrefix) == 0);
            }
        }

        public bool IsComparison { get; set; }

        public VarianceFilter VarianceFilter {
            get { return _varianceFilter; }
            set { _varianceFilter = value; }
        }

        public FederatedFilterGroup FederatedFilters {
            get;
            set;
        }

        public IWhereClauseGenerator GetWhereClauseGenerator(IModelVersionColumnCatalog columnCatalog) {
            // A rule set with rules takes precedence over plain and federated filters; only rules
            // whose target is this catalog's model, 0 or null are passed on.
            if (RuleSet != null && RuleSet.Rules.Any()) {
                return new RulesWhereClauseGenerator(RuleSet.Rules.Where(rule => rule.TargetId == columnCatalog.ModelId || rule.TargetId == 0 || rule.TargetId == null), columnCatalog, FilterRuleConverter);
            }
            return GetTakeoffFilters(columnCatalog, GetEffectiveFilters(columnCatalog));
        }

        protected static TakeoffFiltersWhereClauseGenerator GetTakeoffFilters(IModelVersionColumnCatalog catalog, IEnumerable<FilterRule> rules) {
            // The generator is built before the empty check, so no rules still yields a usable
            // generator with no filters.
            var whereBuilder = new TakeoffFiltersWhereClauseGenerator(catalog.AssemblyCodeCustomColumns);

            if (rules == null || !rules.Any()) {
                return whereBuilder;
            }

            // Catalog metadata and assembly code custom columns, each described as metadata, are
            // keyed by property name; ToDictionary throws if a name occurs twice after the Union.
            var allProperties = catalog.Metadata
                .Union(catalog.AssemblyCodeCustomColumns.Select(column => new PropertyMetadata {
                    Display = column.Label,
                    PropertyName = column.Name,
                    DataType = column.SqlDataType,
                    IsVariance = false,
                    IsAssemblyCodeProperty = true
                }))
                .ToDictionary(x => x.PropertyName, x => x);

            // Rules on properties this catalog does not know are dropped without error.
            var filters = rules.Where(x => allProperties.ContainsKey(x.Property));

            foreach (var filter in filters) {
                var metadata = allProperties[filter.Property];
                // A "quantity" column counts as both numeric and quantity; other columns are
                // numeric only when their metadata says so, and the last two flags are always
                // false here.
                var dataTypeIsQuantity = metadata.DataType == "quantity";

                whereBuilder.Filters.Add(new TakeoffFilter(
                    filter,
                    catalog.AssemblyCodeCustomColumns,
                    dataTypeIsQuantity || metadata.IsNumeric,
                    dataTypeIsQuantity,
                    false,
                    false
                ));
            }

            return whereBuilder;
        }

        /// <summary>
        /// With federated filters, a catalog is kept only if it has every global filter's property;
        /// with no global filters, All is true and every catalog is kept.
        /// </summary>
        public IEnumerable<IModelVersionColumnCatalog> GetEffectiveColumnCatalogs(IEnumerable<IModelVersionColumnCatalog> columnCatalogs) {
            if (FederatedFilters == null) {
                return columnCatalogs;
            }

            var effectiveColumnCatalogs = columnCatalogs
                .Where(columnCatalog => FederatedFilters.GlobalFilters.All(filter => columnCatalog.MetadataDictionary.ContainsKey(filter.Property)));

            return effectiveColumnCatalogs;
        }

        private IEnumerable<FilterRule> GetEffectiveFilters(IModelVersionColumnCatalog columnCatalog) {
            if (FederatedFilters == null) {
                return Filters;
            }

            // A missing entry leaves effectiveFilters null, which starts the build below.
            _cachedEffectiveFilterLists.TryGetValue(columnCatalog.ModelVersionId, out var effectiveFilters);

            if (effectiveFilters == null) {
                effectiveFilters = new List<FilterRule>();

                // The list is cached before it is filled and is then filled in place, so the cache
                // holds the finished list.
                _cachedEffectiveFilterLists[columnCatalog.ModelVersionId] = effectiveFilters;

                var matchingVersion = FederatedFilters.Versions.FirstOrDefault(v => v.VersionId == columnCatalog.ModelVersionId);
                // A version without its own entry gets an empty list, so only global filters apply
                // to it.
                var versionFilters = matchingVersion?.VersionFilters ?? new List<FilterRule>();
                // Global filters on properties this catalog lacks are skipped for it.
                var globalFilters = FederatedFilters.GlobalFilters.Where(f => columnCatalog.MetadataDictionary.ContainsKey(f.Property));

                if (versionFilters.Count == 0) {
                    if (FederatedFilters.GlobalFilters.Count > 0) {
                        effectiveFilters.AddRange(globalFilters);
                    }
                }
                else {
                    // Remove the global filter on the same field as a version-level override so that there is no clash between the "equals" and "not equal" operators.
                    var filtersToUse =
                        from globalFilter in globalFilters
                        where versionFilters.All(f => f.Property != globalFilter.Property || f.Type != "numeric" || !globalFilter.Operator.In("equals", "notEquals", "is", "isNot") || !f.Operator.In("equals", "notEquals", "is", "isNot"))
                        where versionFilters.All(f => f.Property != globalFilter.Property || f.Value != globalFilter.Value || !globalFilter.Operator.In("equals", "notEquals", "is", "isNot") || !f.Operator.In("equals", "notEquals", "is", "isNot"))
                        where versionFilters.All(f => f.Property != globalFilter.Property || f.Value != globalFilter.Value || !f.Operator.In("like", "notLike"))
                        select globalFilter;

                    // A global filter is dropped when a version filter on the same property has
                    // type "numeric" and both use equals, notEquals, is or isNot. It is also
                    // dropped when they share a value and both use one of those operators, or when
                    // they share a value and the version filter uses like or notLike. For example,
                    // global Level equals 2 with version Level notEquals 2 keeps only the version
                    // filter.
                    effectiveFilters.AddRange(filtersToUse);

                    // Version filters are always kept and come after the surviving global filters.
                    effectiveFilters.AddRange(versionFilters);
                }
            }

            return effectiveFilters;
        }


        public bool WithInstances { get; set; }

        public dynamic TypeId { get; set; }

        public bool TypeIsNull {
            get {
                // A type id whose text starts with "-", such as -1, counts as no type.
                return TypeId == null || TypeId.ToString().StartsWith("-");
            }
        }

        public string TypeIdSqlComparison {
            get {
                // With string ids, the value is quoted and its single quotes doubled, so a'b
                // becomes 'a''b' and null becomes ''; otherwise the raw ToString text is used.
                return UniqueIdProvider.IsString ? $"'{((object)TypeId)?.ToString().Replace("'", "''")}'" : TypeId.ToString();
            }
        }

        /// <summary>
        /// Formats Id the same way TypeIdSqlComparison formats TypeId.
        /// </summary>
        public string IdSqlComparison {
            get {
                return UniqueIdProvider.IsString ? $"'{((object)Id)?.ToString().Replace("'", "''")}'" : Id.ToString();
            }
        }

        public bool HasCategoryName {
            get {
                // The "<MultipleValues>" marker counts as having no category.
                return !string.IsNullOrWhiteSpace(CategoryName) && CategoryName != "<MultipleValues>";
            }
        }

        public string CategoryName { get; set; }

        public IEnumerable<string> PropertyNames { get; set; }

        public Datasource Datasource { get; set; }

        public dynamic Id { get; set; }

        /// <summary>
        /// The plain property name is kept unless the federated columns record more than one type
        /// for it, in which case the federated id is used.
        /// </summary>
        public virtual string GetAdditionalColumnAlias(PropertyMetadata property) {
            var result = property.PropertyName;

            var types = GetTypesForAdditionalColumn(result);

            if (types.Count() > 1) {
                return property.GetFederatedId(null);
            }

            return result;
        }

        public IEnumerable<FederatedColumn> AdditionalFederatedColumns {
            get {
                // Without a value, each read returns a new empty list that is not stored.
                return _additionalFederatedColumns ?? new List<FederatedColumn>();
            }
            set {
                _additionalFederatedColumns = value;
                // Column ids come from a deferred Distinct over the assigned sequence; assigning
                // null throws at the Select.
                _additionalColumns = value.Select(x => x.Id).Distinct();
                _additionalColumnTypes = new Dictionary<string, HashSet<string>>();

                // Groups non-blank types by column id; for example, (X,"Wall"), (X,"Door") and
                // (Y,"") give X:{Wall,Door}, and Y gets no entry.
                foreach (var column in _additionalFederatedColumns) {
                    if (!String.IsNullOrWhiteSpace(column.Type)) {
                        HashSet<string> typeSet = null;

                        if (_additionalColumnTypes.TryGetValue(column.Id, out typeSet)) {
                            typeSet.Add(column.Type);
                        }
                        else {
                            _additionalColumnTypes[column.Id] = new HashSet<string> { column.Type };
                        }
                    }
                }

                // Both column sets now depend on the new ids and are rebuilt on the next check.
                _allExtraColumns = null;
                _extraColumns = null;
            }
        }

        public HashSet<string> GetTypesForAdditionalColumn(string column) {
            HashSet<string> result = null;

            // Unknown columns, or no federated columns at all, give a new empty set; a known
            // column returns the stored set itself.
            if (_additionalColumnTypes?.TryGetValue(column, out result) ?? false) {
                return result;
            }

            return new HashSet<string>();
        }

        public IEnumerable<string> AdditionalColumns {
            get {
                // A list assigned directly takes precedence over ids derived from federated
                // columns.
                return _additionalColumns ?? AdditionalFederatedColumns.Select(x => x.Id);
            }
            set {
                _additionalColumns = value;
                // Clearing the sets makes ContainsExtraColumns see the new list.
                _allExtraColumns = null;
                _extraColumns = null;
            }
        }

        public GroupSpecification GroupSpecification {
            get {
                var spec = _groupSpecification;
                // With no specification set, each read returns a new one with Level -1 that is not
                // stored.
                if (spec == null) {
                    spec = new GroupSpecification();
                    spec.Level = -1;
                }
                return spec;
            }
            set {
                _groupSpecification = value;
            }
        }

        public IEnumerable<FilterRule> Filters {
            get {
                // Without a value, each read returns a new empty list that is not stored.
                return _filters ?? new List<FilterRule>();
            }
            set {
                _filters = value;
            }
        }

        public IDictionary<string, string> SecondaryQuantityMap { get; set; }

        public virtual object Clone() {
            // The initializer runs in order, so the AdditionalColumns copy replaces the ids
            // derived by the AdditionalFederatedColumns setter. Lists are copied, but
            // GroupSpecification, PropertyNames and the provider are shared by reference.
            var clone = new Query {
                QueryType = this.QueryType,
                GroupSpecification = this.GroupSpecification,
                Id = Id,
                AdditionalFederatedColumns = new List<FederatedColumn>(AdditionalFederatedColumns),
                AdditionalColumns = new List<string>(AdditionalColumns),
                CategoryName = CategoryName,
                PropertyNames = PropertyNames,
                Filters = new List<FilterRule>(Filters),
                WithInstances = WithInstances,
                TypeId = TypeId,
                IsComparison = IsComparison,
                AssemblyCodeMaxLevel = AssemblyCodeMaxLevel,
                AssemblyCodeProjectId = AssemblyCodeProjectId,
                UniqueIdProvider = UniqueIdProvider,
                TurnOffCurtainWallGhostFilter = TurnOffCurtainWallGhostFilter
            };

            return clone;
        }

        public virtual IEnumerable<PropertyMetadata> ScopedMetadata { get; set; }

        public RuleSet RuleSet { get; set; }

        public IList<Rule> InstanceRules(IModelVersionColumnCatalog columnCatalog, bool forInnerJoin = false) {
            if (RuleSet != null && RuleSet.Rules != null) {
                if (forInnerJoin) {
                    // For inner join rules, we will allow rules that are not going to cause the inner join to fail.
                    var innerJoinRules = RuleSet.Rules
                        .Where(x => !x.MergeDisabled && (!x.TargetId.HasValue || x.TargetId.Value == columnCatalog.ModelId))
                        .ToList();

                    if (innerJoinRules.All(RuleSet.InstanceRuleCriteria)) {
                        return innerJoinRules;
                    }
                }
                else {
                    // Outside inner joins, the rule set's own instance rules are filtered by
                    // target model.
                    return RuleSet.InstanceRules.Where(r => !r.TargetId.HasValue || r.TargetId == columnCatalog.ModelId).ToList();
                }
            }

            // Also returned when an inner-join rule fails the criteria, so either all selected
            // rules apply or none do.
            return new List<Rule>();
        }

        /// <summary>
        /// AutoCAD sources need a handle column unless "Handle" is already requested; the match is
        /// case-sensitive.
        /// </summary>
        public bool ShouldHaveHandle => Datasource == Datasource.AutoCad && !AdditionalColumns.Contains("Handle");

        public IEnumerable<string> BaseColumns() {
            // Names are lower-case, including the two constants, and "handle" is appended last
            // only when ShouldHaveHandle is true.
            var columns = new List<string> { "count", "takeoffquantity", "typeid", "categoryname", "typename", Constants.AssembleModelNameProperty.ToLowerInvariant(), "familyname", "instancedifference", "combinedinstancedifference", "unitcost", Constants.TotalCostPropertyName.ToLowerInvariant() };
            if (ShouldHaveHandle) {
                columns.Add("handle");
            }
            return columns;
        }
    }
}
