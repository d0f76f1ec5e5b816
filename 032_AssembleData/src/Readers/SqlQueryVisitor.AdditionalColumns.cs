/*
 * Builds SQL text fragments for queries over takeoff data: WHERE clauses that join category,
 * takeoff and group filters with AND, and the select-list expressions for additional columns at
 * item, group and variance level. Most column helpers look up the column's PropertyMetadata by
 * name and choose an expression from its AggregationRule. When a group or set contains one value,
 * the expression yields that value; when values differ, it yields UnitDataConstants.MultipleValues
 * for text or int.MinValue for numbers. Some group-level expressions read Min{name}/Max{name}
 * columns produced by GetGroupLevelAdditionalColumnAggregate in an inner query. Scoped variants
 * also emit a companion {name}{TypeScopedColumnIndicator} column.
 */
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using Assemble.Common.Extensions;
using Assemble.Domain;

namespace Assemble.Data.Readers;

public partial class SqlQueryVisitor
{
    /// <summary>
    /// Combines three pieces with AND, in this order: the category filter rewritten to the C alias,
    /// the takeoff filter's prefixed clause, and the group specification's prefixed clause. A blank
    /// piece is skipped, so with filters "X" and "Y" and no group the result is "X AND Y".
    /// </summary>
    private static string GetSpecificTablesWhereClause(Query query, IModelVersionColumnCatalog columnCatalog, string assemblyCodePrefix = "D")
    {
        // The generator is built from the query against this catalog, so its prefixed clause uses
        // the column names this model version knows.
        var takeoffFilters = query.GetWhereClauseGenerator(columnCatalog);

        // Every occurrence of CategoryName is replaced with C.Name, so the category filter applies
        // to the C-aliased table that the prefixed clauses also target.
        var where = CategorySystemsFilter.Replace($"CategoryName", @$"C.Name");
        where = !string.IsNullOrWhiteSpace(takeoffFilters.WhereClauseWithPrefix) ?
            string.Join(" AND ", where, takeoffFilters.WhereClauseWithPrefix) :
            @$"{where}";

        // GroupSpecification may be null; the null-conditional call then gives null and the
        // IsNullOrWhiteSpace check leaves the clause unchanged.
        var groupWhereClause = query.GroupSpecification?.GetWhereClauseWithPrefixes(columnCatalog.AssemblyCodeCustomColumns, @$"C", @$"D", columnCatalog.DataTreeLevelDictionary, assemblyCodePrefix);
        where = !string.IsNullOrWhiteSpace(groupWhereClause) ?
            string.Join(" AND ", where, groupWhereClause) : @$"{where}";
        return @$"{where}";
    }

    /// <summary>
    /// Builds the takeoff filter generator from the query, then defers to the public overload,
    /// which does the combining.
    /// </summary>
    private static string GetWhereClause(Query query, IModelVersionColumnCatalog columnCatalog, bool withAlias = true)
    {
        var takeoffFilters = query.GetWhereClauseGenerator(columnCatalog);
        return GetWhereClause(query.GroupSpecification, takeoffFilters, withAlias);
    }

    /// <summary>
    /// The category filter is always present and comes first, so the result is never empty even
    /// when both other pieces are blank. withAlias selects the aliased or plain form for both the
    /// takeoff and group clauses together, so the two pieces stay in the same style.
    /// </summary>
    public static string GetWhereClause(GroupSpecification groupSpecification, IWhereClauseGenerator takeoffFilters, bool withAlias = true)
    {
        var where = withAlias ? takeoffFilters.WhereClauseWithAlias : takeoffFilters.WhereClause;
        where = !string.IsNullOrWhiteSpace(where) ? string.Join(@$" AND ", CategorySystemsFilter, where) : CategorySystemsFilter;

        var groupWhereClause = withAlias
            ? groupSpecification?.WhereClauseWithAlias
            : groupSpecification?.WhereClause;
        where = !string.IsNullOrWhiteSpace(groupWhereClause)
            ? string.Join(@$" AND ", where, groupWhereClause)
            : @$"{where}";
        return @$"{where}";
    }

    /// <summary>
    /// Emits the inner-query half of group rollups: for each rule it returns Min and Max columns
    /// named Min{name} and Max{name}, which GetGroupLevelAdditionalColumns later compares. Summed
    /// instead returns a single Sum under the bare name.
    /// </summary>
    private static IEnumerable<string> GetGroupLevelAdditionalColumnAggregate(string propertyName, IEnumerable<PropertyMetadata> metadata)
    {
        // The first metadata entry with this name wins; a missing name falls through to the empty
        // list at the end.
        var item = metadata.FirstOrDefault(x => x.PropertyName == propertyName);
        if (item is not null)
        {
            switch (item.AggregationRule)
            {
                // Hide these values for Grouping
                case AggregationRule.None:
                    // None and Date break out of the switch and reach the empty list, so these
                    // columns get no Min/Max pair in the inner query.
                    break;
                case AggregationRule.Date:
                    break;

                // Coalesce String aggregate
                case AggregationRule.String:
                    // Date columns are cast to nvarchar(50) before ISNULL, so the '' replacement
                    // and the later comparison both work on text rather than on date values.
                    if (item.DataType == "date")
                    {
                        return new[] { $@"Min(ISNULL(Cast([{item.PropertyName}] as nvarchar(50)), '')) as [Min{item.PropertyName}]", $@"Max(ISNULL(Cast([{item.PropertyName}] as nvarchar(50)), '')) as [Max{item.PropertyName}]" };
                    }

                    // ISNULL with '' makes a NULL compare equal to an empty string, so a group
                    // holding only NULLs and empties counts as one value.
                    return new[] { $@"Min(ISNULL([{item.PropertyName}], '')) as [Min{item.PropertyName}]", $@"Max(ISNULL([{item.PropertyName}], '')) as [Max{item.PropertyName}]" };
                case AggregationRule.Summed:
                    return new[] { $@"Sum(D.[{item.PropertyName}]) as [{item.PropertyName}]" };
                case AggregationRule.Numeric:
                    // NULL becomes 0 here, so a group with values NULL and 0 gives Min 0 and Max 0
                    // and later reads as uniform.
                    return new[] { $@"Min(ISNULL(D.[{item.PropertyName}], 0)) as [Min{item.PropertyName}]", $@"Max(ISNULL(D.[{item.PropertyName}], 0)) as [Max{item.PropertyName}]" };
                case AggregationRule.Categorical:
                    // Categorical values are cast to int before the Min/Max, so the pair is
                    // compared numerically.
                    return new[] { $@"Min(ISNULL(CAST(D.[{item.PropertyName}] as int), 0)) as [Min{item.PropertyName}]", $@"Max(ISNULL(CAST(D.[{item.PropertyName}] as int), 0)) as [Max{item.PropertyName}]" };
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        // Returned when the name has no metadata or the rule is None or Date.
        return new List<string>();
    }

    //Group mode
    //column1 date,
    //column2 numeric,
    //column3 string
    //column4 date,
    //column5 numeric, 
    //column6 null -- no date/numeric/string on the item level


    private static IEnumerable<string> GetGroupLevelAdditionalColumns(string propertyName, IEnumerable<PropertyMetadata> metadata)
    {
        // Looks up metadata the same way as the aggregate method, so the two halves agree on which
        // columns exist.
        var item = metadata.FirstOrDefault(x => x.PropertyName == propertyName);
        if (item is not null)
        {
            switch (item.AggregationRule)
            {
                case AggregationRule.String:
                    if (item.DataType == "date")
                    {
                        // For date strings, both sides are cast to nvarchar(50) before comparison.
                        // If every inner row had the same text, that text is returned; otherwise
                        // the MultipleValues text is returned.
                        return new[] { $@"[{item.PropertyName}] = CASE WHEN Cast(Min([Min{item.PropertyName}]) as nvarchar(50)) = Cast(Max([Max{item.PropertyName}]) as nvarchar(50)) THEN Cast(Max([Max{item.PropertyName}]) as nvarchar(50)) ELSE '{UnitDataConstants.MultipleValues}' END" };
                    }

                    // The overall Min of the Mins is compared with the overall Max of the Maxes;
                    // equality means every inner group held the same value.
                    return new[] { $@"[{item.PropertyName}] = CASE WHEN Min([Min{item.PropertyName}]) = Max([Max{item.PropertyName}]) THEN Max([Max{item.PropertyName}]) ELSE '{UnitDataConstants.MultipleValues}' END" };
                case AggregationRule.Summed:
                    // Summed columns add up the per-group sums from the inner query.
                    return new[] { $@"Sum([{item.PropertyName}]) as [{item.PropertyName}]" };
                case AggregationRule.Numeric:
                case AggregationRule.Categorical:
                    // A mixed set returns int.MinValue as a numeric sentinel. For example, Mins of
                    // 3 and Maxes of 5 give -2147483648.
                    return new[]
                    {
                        $@"[{item.PropertyName}] = CASE WHEN Min([Min{item.PropertyName}]) = Max([Max{item.PropertyName}]) THEN Max([Max{item.PropertyName}]) ELSE {int.MinValue} END"
                    };
                case AggregationRule.None:
                case AggregationRule.Date:
                    // Unlike the aggregate method, None and Date emit an explicit NULL here, so
                    // the outer select still carries a column under this name.
                    return new[] { $@"[{item.PropertyName}] = NULL" };
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        return new List<string>();
    }

    //Group mode
    //column1 null, -- no date/numeric/string for group because this query is not a grouping query -- groups are querying the level aboce
    //column2 null,
    //column3 null,
    //column4 D.date,
    //column5 D.numeric,
    //column6 D.string,
    private static IEnumerable<string> GetGroupAdditionalColumn(string propertyName, Query query, IModelVersionColumnCatalog columnCatalog)
    {
        var item = columnCatalog.Metadata.FirstOrDefault(x => x.PropertyName == propertyName);

        // Only add null columns if the property name has metadata
        // Column will not exist if the property name is DataTree.Level0Name/Level1Name
        if (item == null)
        {
            return new List<string>();
        }

        // The alias is passed with its trailing dot because GetNonScopedColumnAggregation pastes
        // it directly before the bracketed column.
        return GetNonScopedColumnAggregation(item, instanceTableAlias: "D.");
    }

    /// <summary>
    /// Same as the query overload, but the caller chooses the alias. The alias must include its own
    /// trailing dot, or be empty for unqualified columns.
    /// </summary>
    private static IEnumerable<string> GetGroupAdditionalColumn(string propertyName,
        IModelVersionColumnCatalog columnCatalog, string instanceTableAlias)
    {
        var item = columnCatalog.Metadata.FirstOrDefault(x => x.PropertyName == propertyName);

        // Only add null columns if the property name has metadata
        // Column will not exist if the property name is DataTree.Level0Name/Level1Name
        if (item == null)
        {
            return new List<string>();
        }

        return GetNonScopedColumnAggregation(item, instanceTableAlias: instanceTableAlias);
    }

    /// <summary>
    /// Builds one expression per column that yields the single value across the rows, or a sentinel
    /// when the values differ. prefix is prepended only to the output column name, never to the
    /// source column.
    /// </summary>
    private static IEnumerable<string> GetNonScopedColumnAggregation(PropertyMetadata pm, string instanceTableAlias = "D.", string prefix = null)
    {
        switch (pm.AggregationRule)
        {
            // Date
            case AggregationRule.Date:
            // String
            case AggregationRule.String:
                // Date-typed columns under the Date or String rule are cast to nvarchar(120) on
                // output, so the single-value branch and the MultipleValues text share a type.
                if (pm.DataType == "date")
                {
                    return new[]
                    {
                        $@"[{prefix??string.Empty}{pm.PropertyName}] = CASE WHEN Min(ISNULL({instanceTableAlias}[{pm.PropertyName}],'')) = Max(ISNULL({instanceTableAlias}[{pm.PropertyName}],'')) THEN Cast(Max({instanceTableAlias}[{pm.PropertyName}]) as nvarchar(120)) ELSE '{UnitDataConstants.MultipleValues}' END"
                    };
                }

                return new[] { $@"[{prefix??string.Empty}{pm.PropertyName}] = CASE WHEN Min(ISNULL({instanceTableAlias}[{pm.PropertyName}], '')) = Max(ISNULL({instanceTableAlias}[{pm.PropertyName}], '')) THEN Max({instanceTableAlias}[{pm.PropertyName}]) ELSE '{UnitDataConstants.MultipleValues}' END" };

            // Summed
            case AggregationRule.Summed:
                // Calculated columns are checked for a single uniform value, with int.MinValue
                // when mixed, instead of being summed; only non-calculated Summed columns use Sum.
                return new[] { pm.Source == PropertySource.Calculated ? $@"[{prefix??string.Empty}{pm.PropertyName}] = CASE WHEN Min(ISNULL({instanceTableAlias}[{pm.PropertyName}], 0)) = Max(ISNULL({instanceTableAlias}[{pm.PropertyName}], 0)) THEN Max({instanceTableAlias}[{pm.PropertyName}]) ELSE {int.MinValue} END" :

                    // Sum if this is not a calculated prop
                    $@"[{prefix??string.Empty}{pm.PropertyName}] = Sum({instanceTableAlias}[{pm.PropertyName}])" };

            // Numeric
            case AggregationRule.Numeric:
            // None
            case AggregationRule.None:
                // None is handled like Numeric: NULL counts as 0 in the comparison, but the
                // returned value is the raw Max.
                return new[]
                {
                    $@"[{prefix??string.Empty}{pm.PropertyName}] = CASE WHEN Min(ISNULL({instanceTableAlias}[{pm.PropertyName}], 0)) = Max(ISNULL({instanceTableAlias}[{pm.PropertyName}], 0)) THEN Max({instanceTableAlias}[{pm.PropertyName}]) ELSE {int.MinValue} END"
                };

            // Categorical
            case AggregationRule.Categorical:
                // Categorical values are compared and returned as int, with int.MinValue marking
                // mixed categories.
                return new[]
                {
                    $@"[{prefix??string.Empty}{pm.PropertyName}] = CASE WHEN Min(ISNULL(CAST({instanceTableAlias}[{pm.PropertyName}] as int), 0)) = Max(ISNULL(CAST({instanceTableAlias}[{pm.PropertyName}] as int), 0)) THEN Max(CAST({instanceTableAlias}[{pm.PropertyName}] as int)) ELSE {int.MinValue} END"
                };

            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Sums the column only when no row has a NULL. count(column) skips NULLs while count(PK)
    /// counts every row with a key. For example, rows with values 2, NULL and 5 give 2 against 3,
    /// so the result is NULL rather than 7.
    /// </summary>
    private static IEnumerable<string> GetNonScopedSummedPropagatingNullColumnAggregation(PropertyMetadata pm, IModelVersionColumnCatalog columnCatalog
        , string instanceTableAlias = "D", string prefix = null)
    {
        // A non-blank alias gets a dot appended, so "D" becomes "D." and a blank or null alias
        // leaves columns unqualified.
        var instanceSqlTable = string.IsNullOrWhiteSpace(instanceTableAlias) ? string.Empty : instanceTableAlias + '.';

        var propertyOrScopeName = pm.PropertyName;
        var scopePrefix = string.IsNullOrWhiteSpace(prefix)
            ? string.Empty
            : prefix;
        return new[]
        {
            $@"[{scopePrefix}{propertyOrScopeName}] = (case when count({instanceSqlTable}[{propertyOrScopeName}]) = count({instanceSqlTable}PK) then Sum({instanceSqlTable}[{propertyOrScopeName}]) else null end)"
        };
    }

    /// <summary>
    /// Forwards with an empty override, so the metadata's own PropertyName names both the source
    /// and output columns.
    /// </summary>
    private static IEnumerable<string> GetNonScopedSummedColumnAggregation(PropertyMetadata pm, IModelVersionColumnCatalog columnCatalog
        , string instanceTableAlias = "D"
        , string prefix = null)
    {
        return GetNonScopedSummedColumnAggregation(pm, string.Empty, instanceTableAlias, prefix);
    }

    /// <summary>
    /// propertyNameOverride replaces the column name in both the source reference and the output;
    /// prefix affects only the output name. This lets the variance code read columns such as
    /// Primary_{name}.
    /// </summary>
    private static IEnumerable<string> GetNonScopedSummedColumnAggregation(PropertyMetadata pm,
        string propertyNameOverride, string instanceTableAlias, string prefix)
    {
        var instanceSqlTable = string.IsNullOrWhiteSpace(instanceTableAlias) ? string.Empty : instanceTableAlias + '.';

        var propertyOrScopeName = string.IsNullOrWhiteSpace(propertyNameOverride)
            ? pm.PropertyName
            : propertyNameOverride;
        var scopePrefix = string.IsNullOrWhiteSpace(prefix)
            ? string.Empty
            : prefix;
        switch (pm.AggregationRule)
        {
            // Date
            case AggregationRule.Date:
            // String
            case AggregationRule.String:
                // Date and String share a text comparison with '' for NULL and have no date cast,
                // unlike GetNonScopedColumnAggregation.
                return new[]
                {
                    $@"[{scopePrefix}{propertyOrScopeName}] = CASE WHEN Min(ISNULL({instanceSqlTable}[{propertyOrScopeName}], '')) = Max(ISNULL({instanceSqlTable}[{propertyOrScopeName}], '')) THEN Max({instanceSqlTable}[{propertyOrScopeName}]) ELSE '{UnitDataConstants.MultipleValues}' END"
                };

            // Categorical
            case AggregationRule.Categorical:
                return new[]
                {
                    $@"[{scopePrefix}{propertyOrScopeName}] = CASE WHEN Min(ISNULL(CAST({instanceSqlTable}[{propertyOrScopeName}] as int), 0)) = Max(ISNULL(CAST({instanceSqlTable}[{propertyOrScopeName}] as int), 0)) THEN Max(CAST({instanceSqlTable}[{propertyOrScopeName}] as int)) ELSE {int.MinValue} END"
                };
            // Numeric
            case AggregationRule.Numeric:
                return new[]
                {
                    $@"[{scopePrefix}{propertyOrScopeName}] = CASE WHEN Min(ISNULL({instanceSqlTable}[{propertyOrScopeName}], 0)) = Max(ISNULL({instanceSqlTable}[{propertyOrScopeName}], 0)) THEN Max({instanceSqlTable}[{propertyOrScopeName}]) ELSE {int.MinValue} END"
                };
            // Summed
            case AggregationRule.Summed:
            // None (for non group queries, we honor the underlying datatype, not group rollup rules)
            case AggregationRule.None:
                // Here None is summed like Summed, whereas GetNonScopedColumnAggregation treats
                // None as a uniform-value check.
                return new[]
                {
                    // Sum
                    $@"[{scopePrefix}{propertyOrScopeName}] = Sum({instanceSqlTable}[{propertyOrScopeName}])"
                };
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Like GetNonScopedSummedColumnAggregation, but every rule also emits the companion type-scope
    /// indicator column. That column is named from propertyOrScopeName without the prefix or alias.
    /// </summary>
    private static IEnumerable<string> GetScopedGroupColumnAggregation(PropertyMetadata pm,
        string propertyNameOverride, string instanceTableAlias, string prefix)
    {
        var instanceSqlTable = string.IsNullOrWhiteSpace(instanceTableAlias) ? string.Empty : instanceTableAlias + '.';

        var propertyOrScopeName = string.IsNullOrWhiteSpace(propertyNameOverride)
            ? pm.PropertyName
            : propertyNameOverride;
        var scopePrefix = string.IsNullOrWhiteSpace(prefix)
            ? string.Empty
            : prefix;
        switch (pm.AggregationRule)
        {
            // Date
            case AggregationRule.Date:
            case AggregationRule.String:
                // Only date-typed data gets the nvarchar(50) cast; both branches carry the
                // indicator forward as its Max over the rows.
                if (pm.DataType == "date")
                {
                    return new[]
                    {
                        $@"[{scopePrefix}{propertyOrScopeName}] = CASE WHEN Min(ISNULL({instanceSqlTable}[{propertyOrScopeName}], '')) = Max(ISNULL({instanceSqlTable}[{propertyOrScopeName}], '')) THEN Cast(Max({instanceSqlTable}[{propertyOrScopeName}]) as nvarchar(50)) ELSE '{UnitDataConstants.MultipleValues}' END",
                        $@"[{propertyOrScopeName}{UnitDataConstants.TypeScopedColumnIndicator}] = Max([{propertyOrScopeName}{UnitDataConstants.TypeScopedColumnIndicator}])"
                    };
                }

                return new[]
                {
                    $@"[{scopePrefix}{propertyOrScopeName}] = CASE WHEN Min(ISNULL({instanceSqlTable}[{propertyOrScopeName}], '')) = Max(ISNULL({instanceSqlTable}[{propertyOrScopeName}], '')) THEN Max({instanceSqlTable}[{propertyOrScopeName}]) ELSE '{UnitDataConstants.MultipleValues}' END",
                    $@"[{propertyOrScopeName}{UnitDataConstants.TypeScopedColumnIndicator}] = Max([{propertyOrScopeName}{UnitDataConstants.TypeScopedColumnIndicator}])"

                }; // String

            // Categorical
            case AggregationRule.Categorical:
                return new[]
                {
                    $@"[{scopePrefix}{propertyOrScopeName}] = CASE WHEN Min(ISNULL(CAST({instanceSqlTable}[{propertyOrScopeName}] as int), 0)) = Max(ISNULL(CAST({instanceSqlTable}[{propertyOrScopeName}] as int), 0)) THEN Max(CAST({instanceSqlTable}[{propertyOrScopeName}] as int)) ELSE {int.MinValue} END",
                    $@"[{propertyOrScopeName}{UnitDataConstants.TypeScopedColumnIndicator}] = Max([{propertyOrScopeName}{UnitDataConstants.TypeScopedColumnIndicator}])"
                };
            // Numeric
            case AggregationRule.Numeric:
                return new[]
                {
                    $@"[{scopePrefix}{propertyOrScopeName}] = CASE WHEN Min(ISNULL({instanceSqlTable}[{propertyOrScopeName}], 0)) = Max(ISNULL({instanceSqlTable}[{propertyOrScopeName}], 0)) THEN Max({instanceSqlTable}[{propertyOrScopeName}]) ELSE {int.MinValue} END",
                    $@"[{propertyOrScopeName}{UnitDataConstants.TypeScopedColumnIndicator}] = Max([{propertyOrScopeName}{UnitDataConstants.TypeScopedColumnIndicator}])"
                };
            // Summed
            case AggregationRule.Summed:
                return new[]
                {
                    // Sum
                    $@"[{scopePrefix}{propertyOrScopeName}] = Sum({instanceSqlTable}[{propertyOrScopeName}])",
                    $@"[{propertyOrScopeName}{UnitDataConstants.TypeScopedColumnIndicator}] = 0"
                };
            // None
            case AggregationRule.None:
                return new[]
                {
                    // Check if the item level indicator is 1. The indicator becomes 1 if both types are not being included
                    $@"[{scopePrefix}{propertyOrScopeName}] = CASE WHEN Max([{propertyOrScopeName}{UnitDataConstants.TypeScopedColumnIndicator}]) = 1 THEN NULL ELSE Sum({instanceSqlTable}[{propertyOrScopeName}]) END",
                    $@"[{propertyOrScopeName}{UnitDataConstants.TypeScopedColumnIndicator}] = Max([{propertyOrScopeName}{UnitDataConstants.TypeScopedColumnIndicator}])"
                };
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Produces three columns for a variance query: Primary_{name}, Secondary_{name} and {name}. It
    /// uses the current catalog's metadata, or else the merged comparison metadata, and returns an
    /// empty list when neither has the name.
    /// </summary>
    private IEnumerable<string> GetVarianceGroupLevelAdditionalColumn(string propertyName,
        IModelVersionColumnCatalog columnCatalog)
    {
        var result = new List<string>();
        // Falls back to _comparisonMergedMetadatas, so the output column names still match the
        // base model when this level lacks the property.
        if (!columnCatalog.MetadataDictionary.TryGetValue(propertyName, out var item))
        {
            //when dealing with non existing properties on the current level, COLUMN NAME in the result set
            // needs to match the one from the BASE MODEL
            item = _comparisonMergedMetadatas.FirstOrDefault(p => p.PropertyName == propertyName);
        }
        if (item is not null)
        {
            // Indicator columns are added only for None and Date; other rules produce the value
            // columns alone.
            var includeTypeScope = item.AggregationRule == AggregationRule.None || item.AggregationRule == AggregationRule.Date;
            // Appends a zeroed indicator column after a value column, but only when
            // includeTypeScope holds.
            Action<string> AddAssemblyTypeScope = s =>
           {
               if (includeTypeScope)
               {
                   result.Add($"[{s}{UnitDataConstants.TypeScopedColumnIndicator}] = 0");
               }
           };

            var primaryPropertyName = "Primary_" + propertyName;
            var secondaryPropertyName = "Secondary_" + propertyName;

            if (item.AggregationRule == AggregationRule.None)
            {
                // Under None, all three columns are plain NULLs; only the Primary_ and Secondary_
                // ones get zero indicators.
                result.AddRange(GetNullColumnStatements(primaryPropertyName, includeTypeScope, null, nullValue: @"NULL"));
                result.AddRange(GetNullColumnStatements(secondaryPropertyName, includeTypeScope, null, nullValue: @"NULL"));
                result.AddRange(GetNullColumnStatements(propertyName, includeTypeScope: false, null, nullValue: @"NULL"));
            }
            else
            {
                // Passing the prefixed name as the override makes the expression read the Primary_
                // column and output under the same name, unqualified because the alias is null.
                result.AddRange(GetNonScopedSummedColumnAggregation(item, primaryPropertyName, null, null));
                AddAssemblyTypeScope(primaryPropertyName);

                result.AddRange(GetNonScopedSummedColumnAggregation(item, secondaryPropertyName, null, null));
                AddAssemblyTypeScope(secondaryPropertyName);

                // The plain column resolves to the catalog overload, which uses the metadata's own
                // name with no alias.
                result.AddRange(GetNonScopedSummedColumnAggregation(item, columnCatalog, null, null));
            }
        }

        return result;
    }

    /// <summary>
    /// Builds group-level columns for one property. It emits one set of columns for each assembly
    /// type the query reports, or handles the column as a whole when the query reports none.
    /// </summary>
    private static IEnumerable<string> GetGroupLevelAdditionalColumn(string propertyName, Query query, IModelVersionColumnCatalog columnCatalog)
    {
        var groupingLevelColumns = new List<string>();
        var uniqueAssemblyTypes = query.GetTypesForAdditionalColumn(propertyName);
        if (uniqueAssemblyTypes.Any())
        {
            // Keyed by IsNumeric, so at most one numeric and one non-numeric entry may share this
            // name; a second entry of the same kind makes ToDictionary throw.
            var metadataMap = columnCatalog.Metadata
                .Where(x => x.PropertyName == propertyName)
                .ToDictionary(x => x.IsNumeric);

            // The type suffix is added only when more than one type is present; with one type,
            // columns keep the plain property name.
            var typeSpecified = uniqueAssemblyTypes.Count > 1;
            foreach (string uniqueAssemblyType in uniqueAssemblyTypes)
            {
                // The suffix is appended to both the source and output column names through the
                // override, so each type reads and writes its own column.
                var onlyIfTypeProduced = typeSpecified ? string.Empty.GetColumnId(uniqueAssemblyType) : null;
                switch (uniqueAssemblyType)
                {
                    // Strings roll up only when non-numeric metadata exists and
                    // AllowGroupRollupStrings is set; the unbraced nested ifs otherwise fall
                    // through to the typed NULL below.
                    case UnitDataConstants.AssemblyTypeStringIdentifier:
                        //unlikely the property is not found
                        if (metadataMap.ContainsKey(false))
                            if (query.AllowGroupRollupStrings)
                            {
                                groupingLevelColumns.AddRange(GetScopedGroupColumnAggregation(metadataMap[false], metadataMap[false].PropertyName + onlyIfTypeProduced,null, null));
                                break;
                            }
                        // if the UI does not specify it do not attempt a rollup (columns in the result set could differ and lead to errors)
                        groupingLevelColumns.AddRange(GetNullColumnStatements(propertyName, true, onlyIfTypeProduced, "CAST(NULL AS nchar(1))"));
                        break;
                    case UnitDataConstants.AssemblyTypeNumericIdentifier:
                        // The numeric path mirrors the string one but is gated by AllowGroupRollup
                        // and emits an untyped NULL when not rolled up.
                        if (metadataMap.ContainsKey(true))
                            if(query.AllowGroupRollup)
                            {
                                groupingLevelColumns.AddRange(GetScopedGroupColumnAggregation(metadataMap[true], metadataMap[true].PropertyName + onlyIfTypeProduced,null, null));
                                break;
                            }
                        // if the UI does not specify it do not attempt a rollup (columns in the result set could differ and lead to errors)
                        groupingLevelColumns.AddRange(GetNullColumnStatements(propertyName, true, onlyIfTypeProduced));
                        break;
                    default:
                        //unlikely the property is not found
                        groupingLevelColumns.AddRange(GetNullColumnStatements(propertyName, true, onlyIfTypeProduced));
                        break;
                }
            }
        }
        else
        {
            // With no reported types, AllowGroupRollup is checked before AllowGroupRollupStrings.
            // If rollup is allowed but the metadata is missing or of the other kind, nothing is
            // added and the empty list is returned.
            if (query.AllowGroupRollup)
            {
                var numericItem = columnCatalog.Metadata
                    .FirstOrDefault(x => x.PropertyName == propertyName);
                if (numericItem is {IsNumeric: true})
                {
                    return GetScopedGroupColumnAggregation(numericItem, propertyName,null, null);
                }
            }
            else if (query.AllowGroupRollupStrings)
            {
                var stringItem = columnCatalog.Metadata
                    .FirstOrDefault(x => x.PropertyName == propertyName);
                if (stringItem is {IsNumeric: false})
                {
                    return GetScopedGroupColumnAggregation(stringItem, propertyName,null, null);
                }
            }
            else
            {
                // Only when neither rollup flag is set does the column get NULL plus a zero
                // indicator.
                groupingLevelColumns.AddRange(GetNullColumnStatements(propertyName, true));
            }
        }

        return groupingLevelColumns;
    }

    /// <summary>
    /// Builds a NULL placeholder column, plus an optional zeroed indicator column. For example,
    /// "Cost" with no specifier gives "[Cost] = NULL" and "[Cost{indicator}] = 0".
    /// </summary>
    private static IEnumerable<string> GetNullColumnStatements(string propertyName,
        bool includeTypeScope = true, string typeSpecifier = null, string nullValue = @"NULL")
    {
        // A null specifier becomes empty, so the indicator column name is the property name
        // followed directly by the indicator.
        typeSpecifier = typeSpecifier ?? string.Empty;
        var result = new List<string> { $@"[{propertyName}{typeSpecifier}] = {nullValue}" };
        if (includeTypeScope)
        {
            result.Add($@"[{propertyName}{typeSpecifier}{UnitDataConstants.TypeScopedColumnIndicator}] = 0");
        }

        return result;
    }

    /// <summary>
    /// Missing metadata yields NULL placeholders. Otherwise the catalog's HasSourceColumnCatalog
    /// picks between the source-joined and direct scoped aggregations.
    /// </summary>
    private static IEnumerable<string> GetItemLevelAdditionalColumn(string propertyName,
        IModelVersionColumnCatalog columnCatalog)
    {
        var item = columnCatalog.Metadata.FirstOrDefault(x => x.PropertyName == propertyName);
        if (item == null)
        {
            return GetNullColumnStatements(propertyName, true);
        }

        return columnCatalog.HasSourceColumnCatalog
            ? GetScopedColumnAggregationUsingSource(item, columnCatalog, @"D")
            : GetScopedColumnAggregation(item, columnCatalog);
    }

    /// <summary>
    /// Item-level counterpart of GetGroupLevelAdditionalColumn. It emits one set of columns for
    /// each reported assembly type, with no rollup flags to check, because item rows are always
    /// generated.
    /// </summary>
    private static IEnumerable<string> GetItemLevelAdditionalColumn(string propertyName, Query query,
        IModelVersionColumnCatalog columnCatalog)
    {
        //if source needs to be rejoined, use it to join assemblies and return those columns

        Func<PropertyMetadata, IModelVersionColumnCatalog, string, string,string, IEnumerable<string>> generateColumn = GetScopedColumnAggregation;
        
        // The choice here depends on the query through UseSourceColumnCatalog, whereas the
        // no-types fallback below decides by HasSourceColumnCatalog.
        if (columnCatalog.UseSourceColumnCatalog(query)) generateColumn = GetScopedColumnAggregationUsingSource;

        var itemLevelColumns = new List<string>();
        var uniqueAssemblyTypes = query.GetTypesForAdditionalColumn(propertyName);
        if (uniqueAssemblyTypes.Any())
        {
            // Same IsNumeric keying as the group method, with the same one-entry-per-kind
            // requirement.
            var metadataMap = columnCatalog.Metadata
                .Where(x => x.PropertyName == propertyName)
                .ToDictionary(x => x.IsNumeric);
            var typeSpecified = uniqueAssemblyTypes.Count > 1;
            foreach (string uniqueAssemblyType in uniqueAssemblyTypes)
            {
                var onlyIfTypeProduced = typeSpecified
                    ? string.Empty.GetColumnId(uniqueAssemblyType)
                    : null;

                switch (uniqueAssemblyType)
                {
                    case UnitDataConstants.AssemblyTypeStringIdentifier:
                        //unlikely the property is not found
                        if (metadataMap.ContainsKey(false))
                        {
                            // Non-numeric metadata generates against the D alias with no prefix
                            // and passes the type suffix separately.
                            itemLevelColumns.AddRange(generateColumn(metadataMap[false],
                                columnCatalog, @"D",
                                null, onlyIfTypeProduced));
                            break;
                        }
                        // Without non-numeric metadata, a typed string NULL and a zero indicator
                        // stand in for the column.
                        itemLevelColumns.AddRange(GetNullColumnStatements(propertyName, true, onlyIfTypeProduced, "CAST(NULL AS nchar(1))"));
                        break;
                    case UnitDataConstants.AssemblyTypeNumericIdentifier:
                        //unlikely the property is not found
                        if (metadataMap.ContainsKey(true))
                        {
                            itemLevelColumns.AddRange(generateColumn(metadataMap[true],
                                columnCatalog, @"D",
                                    null, onlyIfTypeProduced));
                            break;
                        }
                        itemLevelColumns.AddRange(GetNullColumnStatements(propertyName, true, onlyIfTypeProduced));
                        break;
                    default:
                        //unlikely the property is not found
                        itemLevelColumns.AddRange(GetNullColumnStatements(propertyName, true, onlyIfTypeProduced));
                        break;
                }
            }
        }
        else
        {
            // With no reported types, the query-less overload handles the column, including the
            // missing-metadata case.
            return GetItemLevelAdditionalColumn(propertyName, columnCatalog);
        }

        return itemLevelColumns;
    }
    
    /// <summary>
    /// Forwards to the four-argument overload with the assembly type id property name and true.
    /// </summary>
    protected IEnumerable<string> GetVarianceAdditionalColumn(string propertyName, Query query,
        IModelVersionColumnCatalog columnCatalog)
    {
        return GetVarianceAdditionalColumn(propertyName, columnCatalog, Constants.AssembleTypeIdPropertyName, true);
    }

    /// <summary>
    /// Same as the query overload, but passes false as the final argument.
    /// </summary>
    protected IEnumerable<string> GetVarianceAdditionalColumn(string propertyName, IModelVersionColumnCatalog columnCatalog)
    {
        return GetVarianceAdditionalColumn(propertyName, columnCatalog, Constants.AssembleTypeIdPropertyName, false);
    }

    /// <summary>
    /// Makes the same call as the query overload of GetVarianceAdditionalColumn.
    /// </summary>
    protected IEnumerable<string> GetVarianceAdditionalColumnGroupingLevel(string propertyName, Query query,
        IModelVersionColumnCatalog columnCatalog)
    {
        return GetVarianceAdditionalColumn(propertyName, columnCatalog, Constants.AssembleTypeIdPropertyName, true);
    }

}
