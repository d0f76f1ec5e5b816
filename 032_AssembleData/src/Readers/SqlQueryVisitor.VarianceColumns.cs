/*
 * Builds T-SQL text for grouped queries that set Primary_ values against Secondary_ values and
 * that resolve which columns each source inherits. GetVarianceAdditionalColumn turns a property's
 * aggregation rule into SELECT-list expressions: each side's value, optional _TypeScope flags, and
 * a column named after the property holding Primary minus Secondary. The two Visit methods append
 * a pivot of SourceColumnCatalog rows to the shared _stringBuilder, either as a temp table or CTE
 * or as a declared table variable. Because they write into the builder directly, their output
 * lands wherever the caller is in the statement being built. The static helper emits per-side
 * aggregates that read back already type-scoped values from an instance alias.
 */
using System;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Assemble.Common.Extensions;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;
using System.Collections;
using Assemble.Domain;
using Assemble.Domain.Entities.Takeoff;
using System.Collections.Generic;

namespace Assemble.Data.Readers
{
    public partial class SqlQueryVisitor
    {
        /// <summary>
        /// Returns the SELECT-list expressions for one property. The result depends on the
        /// property: a non-string catalog column, a string or unlisted column found in
        /// _comparisonMergedMetadatas, or neither. For an inherited column, ownsAll chooses between
        /// real aggregates and placeholders. An empty sequence means the property adds no extra
        /// columns.
        /// </summary>
        protected IEnumerable<string> GetVarianceAdditionalColumn(string propertyName, IModelVersionColumnCatalog columnCatalog, string uniqueTypeProperty, bool ownsAll = false)
        {
            // Count yields no variance columns, so callers get an empty list rather than
            // Primary_Count and Secondary_Count expressions.
            if (propertyName == "Count")
                return new List<string>();
            //Assumes 2 table comparison if no uniqueTypeProperty
            if (string.IsNullOrWhiteSpace(uniqueTypeProperty))
                uniqueTypeProperty = Constants.AssembleTypeIdPropertyName;
            PropertyMetadata pm = null;
            bool isNonStringColumn = false;
            // A catalog hit sets pm, and the column counts as numeric only when its metadata is
            // not a string. A miss leaves pm null and the flag false.
            if (columnCatalog.MetadataDictionary.TryGetValue(propertyName, out pm))
            {
                isNonStringColumn = !pm.IsString;
            }
            // A non-string catalog column starts out counted as inherited, but the first block
            // below always returns or throws for it, so the placeholder block is never reached for
            // it.
            bool isInheritedColumn = isNonStringColumn;

            if (!isNonStringColumn)
            {
                // String or unlisted properties are looked up in _comparisonMergedMetadatas, and
                // the first match by PropertyName replaces pm. A miss leaves pm null and
                // isInheritedColumn false, so the method ends with an empty result.
                pm = _comparisonMergedMetadatas.FirstOrDefault(x => x.PropertyName == propertyName);
                isInheritedColumn = pm != null;
            }

            // && binds tighter than ||, so this reads isNonStringColumn || (isInheritedColumn &&
            // ownsAll). Numeric catalog columns always get real aggregates, while inherited ones
            // get them only when ownsAll is true. Every case in this switch returns or throws.
            if (isNonStringColumn || isInheritedColumn && ownsAll) // for inherited property inside of logical query owns only whats being inherited
            {
                switch (pm.AggregationRule)
                {
                    // Sums each side separately and subtracts, with a NULL sum read as 0. Example:
                    // Primary rows 5, 3, NULL and Secondary rows 2, NULL give Primary 8, Secondary
                    // 2 and a difference of 6. A group with no Secondary values still yields 8,
                    // because ISNULL turns the NULL sum into 0.
                    case AggregationRule.Variance:
                        return new[]
                        {
                            $"[Primary_{pm.PropertyName}] = Sum([Primary_{pm.PropertyName}])",
                            $"[Secondary_{pm.PropertyName}] = Sum([Secondary_{pm.PropertyName}])",
                            $"[{pm.PropertyName}] = ISNULL(Sum([Primary_{pm.PropertyName}]), 0) - ISNULL(Sum([Secondary_{pm.PropertyName}]),0)"
                        };
                    // Single and Shared keep a value only when every row in the group agrees, with
                    // NULL compared as 0; otherwise they emit int.MinValue. Example: 4, 4 gives 4;
                    // 4, 7 gives int.MinValue; 4, NULL also gives int.MinValue, because Min sees 0
                    // and Max sees 4. The difference needs both sides uniform and subtracts the
                    // raw Max values, so a side whose values are all NULL makes it NULL.
                    case AggregationRule.Single:
                    case AggregationRule.Shared:
                        var additionalColumns = new List<string>()
                        {
                            $"[Primary_{pm.PropertyName}] = CASE WHEN Min(ISNULL([Primary_{pm.PropertyName}], 0)) = Max(ISNULL([Primary_{pm.PropertyName}], 0)) THEN Max([Primary_{pm.PropertyName}]) ELSE {int.MinValue} END",
                            $"[Secondary_{pm.PropertyName}] = CASE WHEN Min(ISNULL([Secondary_{pm.PropertyName}], 0)) = Max(ISNULL([Secondary_{pm.PropertyName}], 0)) THEN Max([Secondary_{pm.PropertyName}]) ELSE {int.MinValue} END",
                            $"[{pm.PropertyName}] = CASE WHEN Min(ISNULL([Primary_{pm.PropertyName}], 0)) = Max(ISNULL([Primary_{pm.PropertyName}], 0)) AND Min(ISNULL([Secondary_{pm.PropertyName}], 0)) = Max(ISNULL([Secondary_{pm.PropertyName}], 0)) THEN Max([Primary_{pm.PropertyName}]) -  Max([Secondary_{pm.PropertyName}]) ELSE {int.MinValue} END"
                        };
                        return additionalColumns;
                    // ScopedShared emits five columns: each side's value, each side's _TypeScope
                    // flag, and the difference. Which form is used depends on the instance
                    // property overrides matched for this property: an all-categories override,
                    // specific categories, or none. Most tests require uniqueTypeProperty to be
                    // non-numeric or positive, and a NULL uniqueTypeProperty makes the value
                    // columns NULL.
                    case AggregationRule.ScopedShared:
                        // ToList materialises the matches once, since they are tested with Any
                        // twice and then projected into the category list.
                        var matchedInstancePropertyOverrides = columnCatalog.GetMatchedInstancePropertyOverrides(pm.PropertyName).ToList();
                        if (matchedInstancePropertyOverrides.Any())
                        {
                            // With an all-categories override, a side keeps Max when the group is
                            // uniform and equals its Primary_Type_ or Secondary_Type_ value, or
                            // when it is only uniform with NULL read as 0; otherwise it gets
                            // int.MinValue. The _TypeScope fallback compares values converted to
                            // DECIMAL(18,2), so differences past two decimal places are ignored.
                            // The difference is Max minus Max when both sides are uniform and Sum
                            // minus Sum otherwise.
                            if (matchedInstancePropertyOverrides.Any(x => x.InstancePropertyOverride.AllCategories))
                            {
                                return new List<string>()
                                {
                                    $@"[Primary_{pm.PropertyName}] = CASE WHEN {uniqueTypeProperty} IS NULL THEN NULL
                                                               WHEN (ISNUMERIC({uniqueTypeProperty}) <> 1 OR {uniqueTypeProperty} > 0) AND Max([Primary_{pm.PropertyName}]) = Min([Primary_{pm.PropertyName}]) AND Min([Primary_{pm.PropertyName}]) = Max([Primary_Type_{pm.PropertyName}]) THEN Max([Primary_{pm.PropertyName}])
                                                               WHEN Max(ISNULL([Primary_{pm.PropertyName}],0)) = Min(ISNULL([Primary_{pm.PropertyName}],0)) THEN Max([Primary_{pm.PropertyName}]) 
                                                               ELSE {int.MinValue} END",

                                   $@"[Primary_{pm.PropertyName}_TypeScope] = CASE WHEN Max([Primary_{pm.PropertyName}]) = Min([Primary_{pm.PropertyName}]) AND Min([Primary_{pm.PropertyName}]) = Max([Primary_Type_{pm.PropertyName}]) THEN 1
                                                WHEN Max(CONVERT(DECIMAL(18,2), ISNULL([Primary_{pm.PropertyName}], 0),0)) = Min(CONVERT(DECIMAL(18,2), ISNULL([Primary_{pm.PropertyName}], 0),0)) THEN 1 ELSE 0 END",
                                    $@"[Secondary_{pm.PropertyName}] = CASE WHEN {uniqueTypeProperty} IS NULL THEN NULL
                                                               WHEN (ISNUMERIC({uniqueTypeProperty}) <> 1 OR {uniqueTypeProperty} > 0) AND Max([Secondary_{pm.PropertyName}]) = Min([Secondary_{pm.PropertyName}]) AND Min([Secondary_{pm.PropertyName}]) = Max([Secondary_Type_{pm.PropertyName}]) THEN Max([Secondary_{pm.PropertyName}])
                                                               WHEN Max(ISNULL([Secondary_{pm.PropertyName}],0)) = Min(ISNULL([Secondary_{pm.PropertyName}],0)) THEN Max([Secondary_{pm.PropertyName}]) 
                                                               ELSE {int.MinValue} END",
                                    $@"[Secondary_{pm.PropertyName}_TypeScope] = CASE WHEN (ISNUMERIC({uniqueTypeProperty}) <> 1 OR {uniqueTypeProperty} > 0) AND Max([Secondary_{pm.PropertyName}]) = Min([Secondary_{pm.PropertyName}]) AND Min([Secondary_{pm.PropertyName}]) = Max([Secondary_Type_{pm.PropertyName}]) THEN 1
                                                WHEN {uniqueTypeProperty} > 0 AND Max(CONVERT(DECIMAL(18,2), ISNULL([Secondary_{pm.PropertyName}], 0),0)) = Min(CONVERT(DECIMAL(18,2), ISNULL([Secondary_{pm.PropertyName}], 0),0)) THEN 1 ELSE 0 END",
                                    $@"[{pm.PropertyName}] = CASE WHEN {uniqueTypeProperty} IS NULL THEN NULL
                                                               WHEN (ISNUMERIC({uniqueTypeProperty}) <> 1 OR {uniqueTypeProperty} > 0) AND Max([Primary_{pm.PropertyName}]) = Min([Primary_{pm.PropertyName}]) AND Min([Secondary_{pm.PropertyName}]) = Max([Secondary_{pm.PropertyName}]) THEN ISNULL(Max([Primary_{pm.PropertyName}]),0) - ISNULL(Max([Secondary_{pm.PropertyName}]),0) 
                                                               WHEN (ISNUMERIC({uniqueTypeProperty}) <> 1 OR {uniqueTypeProperty} > 0) THEN ISNULL(Sum([Primary_{pm.PropertyName}]),0) - ISNULL(Sum([Secondary_{pm.PropertyName}]),0) ELSE {int.MinValue} END",
                                };
                            }
                            // Each matched category name has its single quotes doubled and is
                            // wrapped as an N'' Unicode literal for the IN lists below. For
                            // example, Walls and Door's become N'Walls', N'Door''s'.
                            var selectedCategories = matchedInstancePropertyOverrides.Select(x => $"N'{x.InstancePropertyOverride.CategoryName?.Replace("'", "''")}'").StringJoin(", ");
                            // Each side resolves in this order. First, a uniform group equal to
                            // the type value gives that type value. Next, a group confined to one
                            // listed category whose values agree at two decimals gives Max. The
                            // same single listed category with differing values gives
                            // int.MinValue, and anything else is summed. Example with Walls
                            // listed: 2.5, 2.5 gives 2.5 and 2.5, 3 gives int.MinValue; the same
                            // values in an unlisted category sum to 5.5.
                            return new[]
                            {
                                $@"[Primary_{pm.PropertyName}] = CASE WHEN {uniqueTypeProperty} IS NULL THEN NULL
                                                               WHEN (ISNUMERIC({uniqueTypeProperty}) <> 1 OR {uniqueTypeProperty} > 0) AND Max([Primary_{pm.PropertyName}]) = Min([Primary_{pm.PropertyName}]) AND Min([Primary_{pm.PropertyName}]) = Max([Primary_Type_{pm.PropertyName}]) THEN Max([Primary_Type_{pm.PropertyName}])
                                                               WHEN (ISNUMERIC({uniqueTypeProperty}) <> 1 OR {uniqueTypeProperty} > 0) AND Max(CategoryName) = Min(CategoryName) AND Max(CategoryName) in ({selectedCategories}) AND Max(CONVERT(DECIMAL(18,2), ISNULL([Primary_{pm.PropertyName}], 0),0)) = Min(CONVERT(DECIMAL(18,2), ISNULL([Primary_{pm.PropertyName}], 0),0)) THEN Max([Primary_{pm.PropertyName}]) 
                                                               WHEN (ISNUMERIC({uniqueTypeProperty}) <> 1 OR {uniqueTypeProperty} > 0) AND Max(CategoryName) = Min(CategoryName) AND Max(CategoryName) in ({selectedCategories}) THEN {int.MinValue} ELSE Sum([Primary_{pm.PropertyName}]) END",

                                $@"[Primary_{pm.PropertyName}_TypeScope] = CASE WHEN (ISNUMERIC({uniqueTypeProperty}) <> 1 OR {uniqueTypeProperty} > 0) AND Max([Primary_{pm.PropertyName}]) = Min([Primary_{pm.PropertyName}]) AND Min([Primary_{pm.PropertyName}]) = Max([Primary_Type_{pm.PropertyName}]) THEN 1
                                            WHEN {uniqueTypeProperty} > 0 AND Max(CONVERT(DECIMAL(18,2), ISNULL([Primary_{pm.PropertyName}], 0),0)) = Min(CONVERT(DECIMAL(18,2), ISNULL([Primary_{pm.PropertyName}], 0),0)) THEN 1 ELSE 0 END",

                                $@"[Secondary_{pm.PropertyName}] = CASE WHEN {uniqueTypeProperty} IS NULL THEN NULL
                                                               WHEN (ISNUMERIC({uniqueTypeProperty}) <> 1 OR {uniqueTypeProperty} > 0) AND Max([Secondary_{pm.PropertyName}]) = Min([Secondary_{pm.PropertyName}]) AND Min([Secondary_{pm.PropertyName}]) = Max([Secondary_Type_{pm.PropertyName}]) THEN Max([Secondary_Type_{pm.PropertyName}])
                                                               WHEN (ISNUMERIC({uniqueTypeProperty}) <> 1 OR {uniqueTypeProperty} > 0) AND Max(CategoryName) = Min(CategoryName) AND Max(CategoryName) in ({selectedCategories}) AND Max(CONVERT(DECIMAL(18,2), ISNULL([Secondary_{pm.PropertyName}], 0),0)) = Min(CONVERT(DECIMAL(18,2), ISNULL([Secondary_{pm.PropertyName}], 0),0)) THEN Max([Secondary_{pm.PropertyName}]) 
                                                               WHEN (ISNUMERIC({uniqueTypeProperty}) <> 1 OR {uniqueTypeProperty} > 0) AND Max(CategoryName) = Min(CategoryName) AND Max(CategoryName) in ({selectedCategories}) THEN {int.MinValue} ELSE Sum([Secondary_{pm.PropertyName}]) END",

                                $@"[Secondary_{pm.PropertyName}_TypeScope] = CASE WHEN (ISNUMERIC({uniqueTypeProperty}) <> 1 OR {uniqueTypeProperty} > 0) AND Max([Secondary_{pm.PropertyName}]) = Min([Secondary_{pm.PropertyName}]) AND Min([Secondary_{pm.PropertyName}]) = Max([Secondary_Type_{pm.PropertyName}]) THEN 1
                                            WHEN {uniqueTypeProperty} > 0 AND Max(CONVERT(DECIMAL(18,2), ISNULL([Secondary_{pm.PropertyName}], 0),0)) = Min(CONVERT(DECIMAL(18,2), ISNULL([Secondary_{pm.PropertyName}], 0),0)) THEN 1 ELSE 0 END",
                                $@"[{pm.PropertyName}] = CASE WHEN {uniqueTypeProperty} IS NULL THEN NULL
                                                               WHEN (ISNUMERIC({uniqueTypeProperty}) <> 1 OR {uniqueTypeProperty} > 0) AND Max([Primary_{pm.PropertyName}]) = Min([Primary_{pm.PropertyName}]) AND Min([Secondary_{pm.PropertyName}]) = Max([Secondary_{pm.PropertyName}]) THEN ISNULL(Max([Primary_{pm.PropertyName}]),0) - ISNULL(Max([Secondary_{pm.PropertyName}]),0)
                                                               WHEN (ISNUMERIC({uniqueTypeProperty}) <> 1 OR {uniqueTypeProperty} > 0) AND Max(CategoryName) = Min(CategoryName) AND Max(CategoryName) in ({selectedCategories}) AND Max(CONVERT(DECIMAL(18,2), ISNULL([Primary_{pm.PropertyName}], 0),0)) = Min(CONVERT(DECIMAL(18,2), ISNULL([Primary_{pm.PropertyName}], 0),0)) AND Max(CONVERT(DECIMAL(18,2), ISNULL([Secondary_{pm.PropertyName}], 0),0)) = Min(CONVERT(DECIMAL(18,2), ISNULL([Secondary_{pm.PropertyName}], 0),0)) THEN ISNULL(Max([Primary_{pm.PropertyName}]),0) - ISNULL(Max([Secondary_{pm.PropertyName}]),0) 
                                                               WHEN (ISNUMERIC({uniqueTypeProperty}) <> 1 OR {uniqueTypeProperty} > 0) AND Max(CategoryName) = Min(CategoryName) AND Max(CategoryName) in ({selectedCategories}) THEN {int.MinValue} ELSE ISNULL(Sum([Primary_{pm.PropertyName}]),0) - ISNULL(Sum([Secondary_{pm.PropertyName}]),0) END",
                            };
                        }
                        else
                        {
                            // Without overrides, a side takes its type value only when the group
                            // is uniform and matches it, with _TypeScope 1. Any other group is
                            // summed, with _TypeScope 0. Example: Primary 3, 3 with Primary_Type_
                            // 3 gives 3 and flag 1, while 3, 4 gives 7 and flag 0. The difference
                            // subtracts Max values when both sides are uniform and sums otherwise,
                            // with NULL read as 0.
                            return new List<string>()
                            {
                                $@"[Primary_{pm.PropertyName}] = CASE WHEN {uniqueTypeProperty} IS NULL THEN NULL 
                                                        WHEN (ISNUMERIC({uniqueTypeProperty}) <> 1 OR {uniqueTypeProperty} > 0) AND Max([Primary_{pm.PropertyName}]) = Min([Primary_{pm.PropertyName}]) AND Min([Primary_{pm.PropertyName}]) = Max([Primary_Type_{pm.PropertyName}]) THEN Max([Primary_Type_{pm.PropertyName}]) ELSE Sum([Primary_{pm.PropertyName}]) END",
                                $"[Primary_{pm.PropertyName}_TypeScope] = CASE WHEN (ISNUMERIC({uniqueTypeProperty}) <> 1 OR {uniqueTypeProperty} > 0) AND Max([Primary_{pm.PropertyName}]) = Min([Primary_{pm.PropertyName}]) AND Min([Primary_{pm.PropertyName}]) = Max([Primary_Type_{pm.PropertyName}]) THEN 1 ELSE 0 END",

                                $@"[Secondary_{pm.PropertyName}] = CASE WHEN {uniqueTypeProperty} IS NULL THEN NULL 
                                                        WHEN (ISNUMERIC({uniqueTypeProperty}) <> 1 OR {uniqueTypeProperty} > 0) AND Max([Secondary_{pm.PropertyName}]) = Min([Secondary_{pm.PropertyName}]) AND Min([Secondary_{pm.PropertyName}]) = Max([Secondary_Type_{pm.PropertyName}]) THEN Max([Secondary_Type_{pm.PropertyName}]) ELSE Sum([Secondary_{pm.PropertyName}]) END",
                                $"[Secondary_{pm.PropertyName}_TypeScope] = CASE WHEN (ISNUMERIC({uniqueTypeProperty}) <> 1 OR {uniqueTypeProperty} > 0) AND Max([Secondary_{pm.PropertyName}]) = Min([Secondary_{pm.PropertyName}]) AND Min([Secondary_{pm.PropertyName}]) = Max([Secondary_Type_{pm.PropertyName}]) THEN 1 ELSE 0 END",
                                $@"[{pm.PropertyName}] = CASE WHEN {uniqueTypeProperty} IS NULL THEN NULL 
                                                            WHEN (ISNUMERIC({uniqueTypeProperty}) <> 1 OR {uniqueTypeProperty} > 0) AND Max([Primary_{pm.PropertyName}]) = Min([Primary_{pm.PropertyName}]) AND Min([Secondary_{pm.PropertyName}]) = Max([Secondary_{pm.PropertyName}]) THEN ISNULL(Max([Primary_{pm.PropertyName}]),0) - ISNULL(Max([Secondary_{pm.PropertyName}]),0) ELSE ISNULL(Sum([Primary_{pm.PropertyName}]),0) - ISNULL(Sum([Secondary_{pm.PropertyName}]),0) END",
                            };
                        }
                    // Rules with no owned form here, CollectionAtScope and CollectionAtTypeScoped
                    // among them, throw ArgumentOutOfRangeException.
                    default: throw new ArgumentOutOfRangeException();
                }
            }

            // Reached only for an inherited column when ownsAll is false. Placeholder expressions
            // keep the same output column names without aggregating this query's data.
            if (isInheritedColumn)
            {
                switch (pm.AggregationRule)
                {
                    case AggregationRule.Variance:
                    case AggregationRule.Single:
                    case AggregationRule.Shared:
                    case AggregationRule.CollectionAtScope:
                        return new List<string>()
                        {
                            $"[Primary_{pm.PropertyName}] = NULL",  // If any Join match doesn't exist these will be null too
                            $"[Secondary_{pm.PropertyName}] = NULL",// If any Join match doesn't exist these will be null too
                            $"[{pm.PropertyName}] = 0"                                                                                  // This is the only column that remains aggregated numerically
                        };
                    // These rules also emit _TypeScope flags set to 0, so ScopedShared yields the
                    // same five column names as its owned form.
                    case AggregationRule.ScopedShared:
                    case AggregationRule.CollectionAtTypeScoped:
                        return new List<string>()
                        {
                            $"[Primary_{pm.PropertyName}] = NULL",  // If any Join match doesn't exist these will be null too
                            $"[Primary_{pm.PropertyName}_TypeScope] = 0",
                            $"[Secondary_{pm.PropertyName}] = NULL",// If any Join match doesn't exist these will be null too
                            $"[Secondary_{pm.PropertyName}_TypeScope] = 0",
                            $"[{pm.PropertyName}] = 0",
                        };
                    default: throw new ArgumentOutOfRangeException();
            }
            }
            // The property is neither a numeric catalog column nor in the merged metadata, so it
            // adds no columns.
            return new List<string>();
        }

        /// <param name="query">Query object</param>
        /// <param name="columnCatalog">columnCatalog object</param>
        protected virtual void VisitInheritedFromTypeCteOrTempTable(Query query, IModelVersionColumnCatalog columnCatalog)
        {
            // The same ordered list drives both the IN filter and the PIVOT column list, so both
            // name the same columns.
            var columnsToInclude = columnCatalog.PossibleInheritedColumns(query.AdditionalColumns).ToList();
            var tableName = SccPivotName(query, columnCatalog);
            // The temp-table form materialises the pivot with SELECT INTO. The other form opens a
            // CTE definition whose parenthesis is left for closingComma to close.
            if (query.UseSccTempTablePivot)
            {
                _stringBuilder.Append($@"select * into {tableName} from (");
            }
            else
            {
                _stringBuilder.Append($@"
                    {tableName} as (
                    select * from (");
            }
            // When UseSccCtePivot is set, ")," closes the CTE body opened above and separates it
            // from the next CTE; otherwise nothing is appended.
            var closingComma = query.UseSccCtePivot ? ")," : "";
            // With a lookup table, catalog rows come from the model-level Model{ModelId} schema
            // and get their SourceId through SourceColumnCatalogLookup in the version schema.
            // Otherwise SourceId is read straight from the version schema's catalog. PIVOT turns
            // (ColumnName, SourceId, InheritedFromType) rows into one row per SourceId, taking Max
            // per name. Example: (Height, 10, 1) and (Width, 10, 0) become SourceId 10, Height 1,
            // Width 0, and a missing pair yields NULL.
            if (columnCatalog.HasSourceColumnCatalogLookup)
            {
                _stringBuilder.Append($@"
                          select s.ColumnName, LU.SourceId ,CAST(InheritedFromType as int) as InheritedFromType
	                      from [Model{columnCatalog.ModelId}].[SourceColumnCatalog] s
                          inner join [{columnCatalog.Schema}].[SourceColumnCatalogLookup] LU on s.PK = LU.SCC_PK 
	                      where s.ColumnName in ({columnsToInclude.Select(columnName => "'" + columnName?.Replace("'", "''") + "'").StringJoin(", ")})
                      )  as s 
                      PIVOT
                      (
                        Max(InheritedFromType) for ColumnName in ({columnsToInclude.Select(columnName => "[" + columnName + "]").StringJoin(", ")})
                      ) p
                  {closingComma}
                ");
            }
            else
            {
                _stringBuilder.Append($@"
                          select s.ColumnName, s.SourceId ,CAST(InheritedFromType as int) as InheritedFromType
	                      from [{columnCatalog.Schema}].[SourceColumnCatalog]  s	                  
	                      where s.ColumnName in ({columnsToInclude.Select(columnName => "'" + columnName?.Replace("'", "''") + "'").StringJoin(", ")})                  
                      )  as s 
                      PIVOT
                      (
                        Max(InheritedFromType) for ColumnName in ({columnsToInclude.Select(columnName => "[" + columnName + "]").StringJoin(", ")})
                      ) p
                  {closingComma}
                ");
            }
        }

        /// <summary>
        /// Emits the same pivot as the CTE or temp-table method, but into a declared table variable
        /// that is filled by INSERT ... SELECT * from the pivot.
        /// </summary>
        protected virtual void VisitInheritedFromTypeTvp(Query query, IModelVersionColumnCatalog columnCatalog)
        {
            var columnsToInclude = columnCatalog.PossibleInheritedColumns(query.AdditionalColumns).ToList();
            // The variable name carries the model version id, so variables for different versions
            // in one batch get distinct names.
            var tempTableName = $"@it{columnCatalog.ModelVersionId}";
            // Each inherited column is declared int to match the CAST of InheritedFromType, and
            // SourceId is declared bigint.
            _stringBuilder.Append($@"DECLARE {tempTableName} TABLE (
            [SourceId] bigint, {columnsToInclude.Select(columnName => "[" + columnName + "] int").StringJoin(", ")}
        )");
            _stringBuilder.AppendLine();

            if (columnCatalog.HasSourceColumnCatalogLookup)
            {
                // SELECT * from a PIVOT returns the grouping column SourceId first, then the
                // pivoted columns in IN-list order. That matches the insert column list because
                // both come from columnsToInclude.
                _stringBuilder.Append($@"insert into {tempTableName} ([SourceId], {columnsToInclude.Select(columnName => "[" + columnName + "]").StringJoin(", ")})           
                       select * from (            
                          select s.ColumnName, LU.SourceId ,CAST(InheritedFromType as int) as InheritedFromType                            
	                      from [Model{columnCatalog.ModelId}].[SourceColumnCatalog] s
                          inner join [{columnCatalog.Schema}].[SourceColumnCatalogLookup] LU on s.PK = LU.SCC_PK 
	                      where s.ColumnName in ({columnsToInclude.Select(columnName => "'" + columnName?.Replace("'", "''") + "'").StringJoin(", ")}) 	                  
                      )  as s 
                      PIVOT
                      (
                        Max(InheritedFromType) for ColumnName in ({columnsToInclude.Select(columnName => "[" + columnName + "]").StringJoin(", ")})
                      ) p
                ");
                _stringBuilder.AppendLine();
            }
            else
            {
                // Same insert without the lookup join, reading SourceId from the version schema's
                // catalog.
                _stringBuilder.Append($@"insert into {tempTableName} ([SourceId], {columnsToInclude.Select(columnName => "[" + columnName + "]").StringJoin(", ")})          
                       select * from (            
                          select s.ColumnName, s.SourceId ,CAST(InheritedFromType as int) as InheritedFromType                         
	                      from [{columnCatalog.Schema}].[SourceColumnCatalog]  s	                  
	                      where s.ColumnName in ({columnsToInclude.Select(columnName => "'" + columnName?.Replace("'", "''") + "'").StringJoin(", ")})                  
                      )  as s 
                      PIVOT
                      (
                        Max(InheritedFromType) for ColumnName in ({columnsToInclude.Select(columnName => "[" + columnName + "]").StringJoin(", ")})
                      ) p
                ");

            }
        }

        /// <summary>
        /// Builds SELECT-list entries for a property aggregated over an instance alias, D by
        /// default, whose rows already carry [property] and [property_TypeScope]. Output names are
        /// prefix + PropertyName + typeSpecifier, while reads use the bare PropertyName. Example:
        /// prefix Primary_ and property Area produce [Primary_Area] and [Primary_Area_TypeScope]
        /// from D.[Area] and D.[Area_TypeScope].
        /// </summary>
        private static IEnumerable<string> GetScopedColumnAggregationUsingSource(PropertyMetadata pm, IModelVersionColumnCatalog columnCatalog, string instanceTableAlias = "D", string prefix = null, string typeSpecifier = null)
        {
            switch (pm.AggregationRule)
            {
                case AggregationRule.Variance:
                case AggregationRule.Single:
                case AggregationRule.Shared:
                case AggregationRule.CollectionAtTypeScoped:
                case AggregationRule.CollectionAtScope:
                    // Every rule except ScopedShared is passed to GetScopedColumnAggregation with
                    // the same alias, prefix and typeSpecifier.
                    return GetScopedColumnAggregation(pm, columnCatalog, instanceTableAlias, prefix, typeSpecifier);
                // ScopedShared rolls up the type-scoped values. A group with a positive type id
                // and at least one _TypeScope flag of 1 takes Max of the value. A NULL type id
                // gives NULL.
                case AggregationRule.ScopedShared:
                    var uniqueProperty = pm.PropertyName + (typeSpecifier ?? string.Empty);
                    var matchedInstancePropertyOverrides = columnCatalog.GetMatchedInstancePropertyOverrides(pm.PropertyName).ToList();
                    if (matchedInstancePropertyOverrides.Any())
                    {
                        // An all-categories override adds a fallback: a group whose values agree,
                        // with NULL read as 0, keeps Max, and any disagreement gives int.MinValue.
                        // The flag is 1 for a type-scoped group or for values that agree at two
                        // decimals.
                        if (matchedInstancePropertyOverrides.Any(x => x.InstancePropertyOverride.AllCategories))
                        {
                            return new[]
                               {
                                   $@"[{prefix ?? string.Empty}{uniqueProperty}] = CASE WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} IS NULL THEN NULL
                                               WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} > 0 AND Max({instanceTableAlias}.[{pm.PropertyName}_TypeScope]) = 1 THEN Max({instanceTableAlias}.[{pm.PropertyName}])
                                               WHEN Max(ISNULL({instanceTableAlias}.[{pm.PropertyName}],0)) = Min(ISNULL({instanceTableAlias}.[{pm.PropertyName}],0)) THEN Max({instanceTableAlias}.[{pm.PropertyName}]) 
                                               ELSE {int.MinValue} END",

                                   $"[{prefix ?? string.Empty}{uniqueProperty}_TypeScope] = CASE WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} > 0 AND Max({instanceTableAlias}.[{pm.PropertyName}_TypeScope]) = 1 THEN 1\r\n                                            WHEN Max(CONVERT(DECIMAL(18,2), ISNULL({instanceTableAlias}.[{pm.PropertyName}], 0),0)) = Min(CONVERT(DECIMAL(18,2), ISNULL({instanceTableAlias}.[{pm.PropertyName}], 0),0)) THEN 1 ELSE 0 END",
                               };
                        }
                        // Category names are escaped and wrapped as N'' literals, as in
                        // GetVarianceAdditionalColumn. A group confined to one listed category
                        // keeps Max when its values agree at two decimals and gets int.MinValue
                        // when they do not. Other groups are summed.
                        var selectedCategories = string.Join(", ", matchedInstancePropertyOverrides.Select(x => $"N'{x.InstancePropertyOverride.CategoryName?.Replace("'", "''")}'"));
                        return new[]
                           {
                               $@"[{prefix ?? string.Empty}{uniqueProperty}] = CASE WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} IS NULL THEN NULL
                                               WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} > 0 AND Max({instanceTableAlias}.[{pm.PropertyName}_TypeScope]) = 1 THEN Max({instanceTableAlias}.[{pm.PropertyName}])
                                               WHEN Max({instanceTableAlias}.CategoryName) = Min({instanceTableAlias}.CategoryName) AND Max({instanceTableAlias}.CategoryName) in ({selectedCategories}) AND Max(CONVERT(DECIMAL(18,2), ISNULL({instanceTableAlias}.[{pm.PropertyName}], 0),0)) = Min(CONVERT(DECIMAL(18,2), ISNULL({instanceTableAlias}.[{pm.PropertyName}], 0),0)) THEN Max({instanceTableAlias}.[{pm.PropertyName}]) 
                                               WHEN Max({instanceTableAlias}.CategoryName) = Min({instanceTableAlias}.CategoryName) AND Max({instanceTableAlias}.CategoryName) in ({selectedCategories}) THEN {int.MinValue} ELSE Sum({instanceTableAlias}.[{pm.PropertyName}]) END",

                               $"[{prefix ?? string.Empty}{uniqueProperty}_TypeScope] = CASE WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} > 0 AND Max({instanceTableAlias}.[{pm.PropertyName}_TypeScope]) = 1 THEN 1 \r\n                                                 WHEN Max({instanceTableAlias}.CategoryName) = Min({instanceTableAlias}.CategoryName) AND Max({instanceTableAlias}.CategoryName) in ({selectedCategories}) AND Max(CONVERT(DECIMAL(18,2), ISNULL({instanceTableAlias}.[{pm.PropertyName}], 0),0)) = Min(CONVERT(DECIMAL(18,2), ISNULL({instanceTableAlias}.[{pm.PropertyName}], 0),0)) THEN 1 ELSE 0 END",
                           };
                    }
                    // Groups that are not type-scoped are summed. An int column is cast to bigint
                    // inside SUM, because SQL Server sums int as int and raises an overflow error
                    // past that range; with DataType int the sum reads Sum(CAST(D.[Area] as
                    // BigInt)).
                    return new[]
                    {
                        $"[{prefix ?? string.Empty}{uniqueProperty}] = CASE WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} IS NULL THEN NULL \r\n                                          WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} > 0 AND Max({instanceTableAlias}.[{pm.PropertyName}_TypeScope]) = 1 THEN Max({instanceTableAlias}.[{pm.PropertyName}]) ELSE Sum({(pm.DataType == "int" ? "CAST(" : string.Empty)}{instanceTableAlias}.[{pm.PropertyName}]{(pm.DataType == "int" ? " as BigInt)" : string.Empty)}) END",
                        $"[{prefix ?? string.Empty}{uniqueProperty}_TypeScope] = CASE WHEN {instanceTableAlias}.{Constants.AssembleTypeIdPropertyName} > 0 AND Max({instanceTableAlias}.[{pm.PropertyName}_TypeScope]) = 1 THEN 1 ELSE 0 END"
                    };// If it has type and only 1 type is truthy, take the value from that type
                default: throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Forwards to the five-parameter GetScopedColumnAggregation with a null typeSpecifier.
        /// </summary>
        private static IEnumerable<string> GetScopedColumnAggregation(PropertyMetadata pm, IModelVersionColumnCatalog columnCatalog, string instanceTableAlias = "D", string prefix = null) => GetScopedColumnAggregation(pm, columnCatalog, instanceTableAlias, prefix, null);
    }
}
