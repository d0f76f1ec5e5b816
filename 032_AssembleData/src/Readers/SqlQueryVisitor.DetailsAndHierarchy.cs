/*
 * Generates T-SQL text for detail and hierarchy queries by appending to the shared _stringBuilder,
 * with line indentation tracked through _depth and _indent. VisitDetails and VisitHierarchy are
 * the entry points, and each branches on IsComparison. Detail queries count and aggregate
 * denormalized instance rows grouped by type and category. Comparison detail queries build the
 * same subquery once per catalog and full outer join the two results on type id. Hierarchy queries
 * write one ROLLUP select per federated catalog, either as a CTE or as a SELECT INTO temp table,
 * union them into typesAndInstances, and optionally roll type-level rows up again into group rows.
 * Temp tables are registered on the query and dropped at the end of the script.
 */
using Assemble.Domain.Entities.Schema;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System;
using Assemble.Domain;
using System.Data;
using static Assemble.Domain.Constants;
using Assemble.Common.Extensions;

namespace Assemble.Data.Readers
{
    #region SqlQueryVisitor

    /// <summary>
    /// Visitor class for converting assemble queries into MSSQL queries. Place most common code
    /// into this class. Subclass and overload methods when specialization is needed
    /// </summary>
    public partial class SqlQueryVisitor
    {
        /// <summary>
        /// Converts a set of property filters into a visited object that can then be applied
        /// to a query
        /// </summary>
        /// <param name="catalog">The column store to use for the query</param>
        /// <param name="rules">The filter rule specifications</param>
        /// <returns>The filters upon which to truncate results</returns>
        protected static TakeoffFiltersWhereClauseGenerator GetTakeoffFilters(IModelVersionColumnCatalog catalog,
            IEnumerable<FilterRule> rules)
        {
            // The generator is built before the empty check, so callers get a usable object with
            // an empty Filters list even when there are no rules.
            var takeoffFilters = new TakeoffFiltersWhereClauseGenerator(catalog.AssemblyCodeCustomColumns);
            // A null rule set and an empty one are treated the same: no filters are added.
            if (rules == null || !rules.Any())
            {
                return takeoffFilters;
            }

            // Catalog metadata is merged with synthetic entries for the assembly-code custom
            // columns, so rules can target either kind of column. ToDictionary throws if two
            // remaining entries share a PropertyName.
            var metadataDictionary = catalog.Metadata.Union(catalog.AssemblyCodeCustomColumns.Select(column =>
                new PropertyMetadata
                {
                    Display = column.Label,
                    PropertyName = column.Name,
                    DataType = column.SqlDataType,
                    IsVariance = false,
                    IsAssemblyCodeProperty = true
                })).ToDictionary(x => x.PropertyName, x => x);

            // Rules whose Property has no metadata entry are dropped silently. Matching uses the
            // dictionary's default string comparer, which is case-sensitive.
            foreach (var rule in rules.Where(x => metadataDictionary.ContainsKey(x.Property)))
            {
                var propertyMetadata = metadataDictionary[rule.Property];
                // A "quantity" data type makes the filter both numeric and a quantity filter. Any
                // other type is numeric only when IsNumeric is true; for example, an IsNumeric
                // type gives numeric true and quantity false.
                var isQuantity = propertyMetadata.DataType == "quantity";
                var takeoffFilter = new TakeoffFilter(rule, catalog.AssemblyCodeCustomColumns, (isQuantity || propertyMetadata.IsNumeric), isQuantity, false, false);
                takeoffFilters.Filters.Add(takeoffFilter);
            }

            // Filters keep the order of the incoming rules that survived the metadata check.
            return takeoffFilters;
        }

        /// <summary>
        /// If the user has chosen certain Assemblage column stores, add extra columns to pull
        /// consistency values from them.
        /// </summary>
        public void AddIdentityProviderExtras(Query query, bool withLastComma = true, bool withCoalesce = true,
            string alias = "D.", object consistencyValue = null, IModelVersionColumnCatalog columnCatalog = null)
        {
            // Handle is added only for plugin-sourced catalogs, and only when the caller has not
            // already requested a Handle column, so the select list does not get the same column
            // twice.
            if (ShouldHaveHandle(query))
            {
                VisitConsistencyValueDefinition(query, "Handle", withLastComma, withCoalesce, alias, consistencyValue);
                AppendNewLine(Indentation.Same);
            }

            // ExternalId is added when any federated catalog, or the primary catalog of any
            // comparison pair, uses ForgeAssembleIdProvider. A null collection counts as no match
            // through the ?? false fallback.
            if ((_federatedColumnCatalogs?.Any(x => x.UniqueIdProvider is ForgeAssembleIdProvider) ?? false) ||
                (_comparisonVersionPairs?.Any(cp => cp.PrimaryVersionColumnCatalog.UniqueIdProvider is ForgeAssembleIdProvider) ?? false))
            {
                VisitConsistencyValueDefinition(query, "ExternalId", withLastComma, withCoalesce, alias, consistencyValue);
                AppendNewLine(Indentation.Same);
            }
        }

        /// <summary>
        /// Handles the specific case of the Assemblage data engine creating Handle values
        /// from the instances table.
        /// </summary>
        private bool ShouldHaveHandle(Query query)
        {
            // Both catalog collections may be null, and either one can satisfy the plugin check.
            // The AdditionalColumns test is an exact string match on "Handle".
            return ((_federatedColumnCatalogs?.Any(x => x.Datasource == Datasource.Plugin) ?? false) || 
                    (_comparisonVersionPairs?.Any(cp => cp.PrimaryVersionColumnCatalog.Datasource == Datasource.Plugin) ?? false)) && 
                !query.AdditionalColumns.Contains("Handle");
        }

        /// <summary>
        /// The number of spaces written per indentation level when AppendNewLine pads a new line.
        /// </summary>
        internal int IndentationWidth { get => _indent; set => _indent = value; }

        /// <summary>
        /// Helper method to add a newline for readability
        /// </summary>
        private void AppendNewLine(Indentation style = Indentation.Same)
        {
            // Passes the shared builder and a ref to _depth, so depth changes made by the static
            // overload persist across calls.
            AppendNewLine(style, _stringBuilder, ref _depth, _indent);
        }

        /// <summary>
        /// Helper method to add a newline for readability
        /// </summary>
        private static void AppendNewLine(Indentation style, StringBuilder sb, ref int depth, int indent = 2)
        {
            // The line break is written first, then the depth is adjusted, then the padding is
            // written. The Inner or Outer change therefore applies to the line just started. For
            // example, depth 2 with indent 2 and Inner gives depth 3 and 6 spaces.
            sb.AppendLine();
            Indent(style, ref depth);
            // If depth ever drops below zero, the product is negative and no padding is written.
            for (int i = 0, l = depth * indent; i < l; i++)
                sb.Append(" ");
        }

        /// <summary>
        /// Helper method to change indentation. Repeated calls can lead to the last appended new
        /// lines having the incorrect indentation. Call AppendNewLine after changing the
        /// indentation to force the indentation change
        /// </summary>
        private static void Indent(Indentation style, ref int depth)
        {
            // Same leaves the depth unchanged. There is no lower bound, so unmatched Outer calls
            // push depth negative.
            if (style == Indentation.Inner) depth++;
            else if (style == Indentation.Outer) depth--;
        }

        /// <summary>
        /// Starter method for a detail style query visit. Call this from the parent class
        /// for starting a visit session. This implementation redirects logic depending on
        /// if the query is a comparison, which requires a different structure from a
        /// normal query
        /// </summary>
        protected virtual Query VisitDetails(Query query)
        {
            // Comment markers bracket the SQL this visitor writes. EnterComment must come before
            // output and ExitComment after it.
            EnterComment();
            if (query.IsComparison)
            {
                // The comparison path writes a complete WITH statement of its own, so no outer
                // SELECT or FROM is written here.
                VisitDetailsVariance(query);
            }
            else
            {
                VisitDetailsSelect(query);
                // Price and assembly queries add aggregated total-cost columns to the select list
                // before the FROM clause.
                if (query.QueryType == QueryType.Price || query.QueryType == QueryType.Assembly)
                {
                    VisitAllTotalCostsAggregated(query, _primaryModelVersionColumnCatalog);
                    AppendNewLine(Indentation.Same);
                }
                AppendNewLine(Indentation.Same);
                _stringBuilder.Append("FROM");
                // Inner indents the subquery that follows FROM. The Outer after it restores the
                // previous depth.
                AppendNewLine(Indentation.Inner);
                VisitDetailsSubquery(query, _primaryModelVersionColumnCatalog);
                AppendNewLine(Indentation.Outer);
            }
            ExitComment();
            return query;
        }

        /// <summary>
        /// The base 'select' clause for a detail style query
        /// </summary>
        protected virtual Query VisitDetailsSelect(Query query)
        {
            EnterComment();
            // Count(*) gives the number of instance rows in each type and category group produced
            // by the subquery's GROUP BY.
            _stringBuilder.Append("SELECT Count(*) as Count");
            AppendNewLine(Indentation.Same);
            VisitAggregatedQuantityColumns(query, _primaryModelVersionColumnCatalog);
            AppendNewLine(Indentation.Same);
            // A null prefix keeps the takeoff column names unprefixed. The "D." alias refers to
            // the denormalized instance rows.
            VisitTakeoffQuantity(query, null, true, "D.");
            ExitComment();
            return query;
        }

        /// <summary>
        /// The 'from ..' clause for a detail style query
        /// </summary>
        protected virtual Query VisitDetailsSubquery(Query query, IModelVersionColumnCatalog columnCatalog)
        {
            EnterComment();
            VisitDenormalizedInstances(query, columnCatalog);
            // The source is written first, then indentation steps back out so WHERE lines up with
            // the enclosing clause.
            AppendNewLine(Indentation.Outer);
            VisitWhereClause(query, columnCatalog);
            AppendNewLine(Indentation.Same);
            AppendNewLine(Indentation.Same);
            // Grouping by type id, category name and category id yields one row per type within a
            // category. The variance subquery relies on these groups to pair types across
            // versions.
            _stringBuilder.AppendFormat($"Group By D.{AssembleTypeIdPropertyName}, D.CategoryName, D.CategoryId");
            ExitComment();
            return query;
        }

        #region Variance

        /// <summary>
        /// The most top-level visitor method for visiting a variance query
        /// </summary>
        protected virtual Query VisitDetailsVariance(Query query)
        {
            EnterComment();
            // Primary_CTE holds the primary version's per-type aggregates, with every column
            // carrying the Primary_ prefix so it cannot collide with the secondary columns.
            _stringBuilder.Append("With Primary_CTE");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("AS");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("(");
            AppendNewLine(Indentation.Inner);
            VisitDetailsVarianceSubquery(query, _primaryModelVersionColumnCatalog, "Primary_");
            AppendNewLine(Indentation.Outer);
            _stringBuilder.Append("),");
            AppendNewLine(Indentation.Same);
            // Secondary_CTE is not just secondary data: it holds the joined primary and secondary
            // rows, and the final statement selects from it.
            _stringBuilder.Append("Secondary_CTE");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("AS");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("(");
            AppendNewLine(Indentation.Inner);

            // FULL OUTER JOIN keeps types that exist in only one version. ISNULL(...,0) on both
            // sides also lets rows with a null type id pair with each other.
            _stringBuilder.Append("SELECT A.*, B.* FROM Primary_CTE as A");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("FULL OUTER JOIN");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("(");
            AppendNewLine(Indentation.Inner);
            VisitDetailsVarianceSubquery(query, _secondaryModelVersionColumnCatalog, "Secondary_");
            AppendNewLine(Indentation.Outer);
            _stringBuilder.Append(") as B on ISNULL(B.Secondary_TypeId,0) = ISNULL(A.Primary_TypeId,0)");
            AppendNewLine(Indentation.Same);
            // Type rows are joined from the primary schema's Data table, matched on whichever type
            // id is present and on the secondary category id.
            _stringBuilder.AppendFormat(
                "LEFT OUTER JOIN [{0}].[Data] as PT on PT.IsType = 1 AND PT.SourceId = COALESCE(Primary_TypeId, B.Secondary_TypeId) AND PT.CategoryId = B.Secondary_CategoryId",
                _primaryModelVersionColumnCatalog.Schema);
            AppendNewLine(Indentation.Outer);
            _stringBuilder.Append(")");
            AppendNewLine(Indentation.Same);
            // Returns every joined row, with each version's columns side by side.
            _stringBuilder.Append("SELECT * FROM Secondary_CTE");
            ExitComment();
            return query;
        }

        /// <summary>
        /// The most top-level visitor method for visiting a variance query subquery
        /// </summary>
        protected virtual Query VisitDetailsVarianceSubquery(Query query, IModelVersionColumnCatalog columnCatalog, string prefix)
        {
            EnterComment();
            // The prefix keeps the two versions' columns apart. For example, "Primary_" yields
            // Primary_TypeId, Primary_Count and Primary_CategoryId, which the join in
            // VisitDetailsVariance refers to.
            _stringBuilder.AppendFormat("SELECT D.TypeId as {0}TypeId, Count(*) as {0}Count, D.CategoryId as {0}CategoryId", prefix);
            AppendNewLine(Indentation.Same);
            VisitAggregatedQuantityColumns(query, columnCatalog, prefix);
            AppendNewLine(Indentation.Same);
            VisitTakeoffQuantity(query, prefix, true, "D.");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("FROM");
            AppendNewLine(Indentation.Same);
            // Reuses the detail subquery, so both versions get the same filters and the same
            // type/category grouping as a non-comparison detail query.
            VisitDetailsSubquery(query, columnCatalog);
            ExitComment();
            return query;
        }

        #endregion

        #region Hierarchy

        /// <summary>
        /// Starter method for a hierarchy style query visit. Call this from the parent class
        /// for starting a visit session. This implementation redirects logic depending on
        /// if the query is a comparison, which requires a different structure from a
        /// normal query
        /// </summary>
        protected virtual Query VisitHierarchy(Query query)
        {
            // Unlike the other visitors, this dispatcher writes no comment markers; the branch
            // methods handle that themselves.
            if (query.IsComparison)
            {
                VisitHierarchyVariance(query);
            }
            else
            {
                VisitHierarchySingle(query);
            }
            return query;
        }

        /// <summary>
        /// The most top-level visitor method for visiting a hierarchy query
        /// </summary>
        protected virtual Query VisitHierarchySingle(Query query)
        {
            EnterComment();
            // groupingLength is the number of user grouping fields, and 0 when there is no group
            // specification. depth is the GroupingLevel threshold. For example, 2 fields without
            // instances gives depth 1, so each per-catalog result keeps GroupingLevel > 0.
            int groupingLength = (query.GroupSpecification?.GroupByFieldsAndValues.Count ?? 0);
            var depth = groupingLength + (query.WithInstances ? 0 : -1);
            var subQueryList = new List<string>();
            string groupByClause = null;

            // Construct temp tables for data tree inherits
            foreach (var columnCatalog in _federatedColumnCatalogs)
            {
                if (columnCatalog.UseSourceColumnCatalog(query) && query.UseSccTvpPivot)
                {
                    VisitInheritedFromTypeTvp(query, columnCatalog);
                }
            }

            // In temp-table pivot mode the data tree is also materialized into a temp table
            // instead of a CTE.
            query.UseTempTableForDataTree = query.UseSccTempTablePivot;

            // first reports whether a WITH clause has already been opened. Later CTEs then start
            // with a comma instead of ";with".
            var first = VisitDataTree(query, _federatedColumnCatalogs);
            foreach (var columnCatalog in _federatedColumnCatalogs)
            {
                AppendNewLine(Indentation.Same);

                // In temp-table mode each catalog becomes a SELECT INTO statement, so no WITH
                // keyword or separating commas are written.
                if (!query.UseSccTempTablePivot)
                {
                    if (!first)
                    {
                        _stringBuilder.AppendLine(";with");
                        first = true;
                    }
                    else
                    {
                        _stringBuilder.Append(",");
                    }
                }

                // The CTE or temp-table form of the inherited-type lookup is used only when the
                // TVP form was not written in the earlier loop.
                if (columnCatalog.UseSourceColumnCatalog(query) && !query.UseSccTvpPivot)
                {
                    VisitInheritedFromTypeCteOrTempTable(query, columnCatalog);
                }

                VisitHierarchySelect(query, columnCatalog);
                AppendNewLine(Indentation.Same);
                _stringBuilder.Append($"FROM");
                AppendNewLine(Indentation.Inner);
                VisitDenormalizedInstances(query, columnCatalog);
                AppendNewLine(Indentation.Outer);
                AppendNewLine(Indentation.Same);
                VisitWhereClause(query, columnCatalog);
                AppendNewLine(Indentation.Same);

                // The clause always ends in ", " so the type id can be appended. It is recomputed
                // for each catalog with the same result, and the last value is reused for the
                // groups rollup below.
                groupByClause = (query.GroupSpecification != null
                                  && !string.IsNullOrEmpty(query.GroupSpecification.GroupByClauseWithAliasCollate))
                    ? query.GroupSpecification.GroupByClauseWithAliasCollate + ", "
                    : "CategoryName, ";
                // Stops D.[CategoryName] from being added twice. The default "CategoryName, "
                // already contains it; a clause without it gets " D.[CategoryName], " inserted
                // before the type id.
                var useCategoryName = !groupByClause.Contains("CategoryName");

                _stringBuilder.AppendFormat("GROUP BY Rollup({0}{2}D.{1}", groupByClause, AssembleTypeIdPropertyName, useCategoryName ? " D.[CategoryName], " : string.Empty);
                // The instance id is the last ROLLUP column, so individual instances form the
                // finest level below types.
                if (query.WithInstances)
                {
                    _stringBuilder.AppendFormat($", {(query.IsComparison ? string.Empty : "D.")}{AssembleIdPropertyName} ");
                }
                _stringBuilder.Append(")");

                AppendNewLine(Indentation.Outer);

                // In temp-table mode the per-catalog #it temp table is dropped once its select is
                // written. In CTE mode this step closes the CTE's parenthesis instead.
                if (query.UseSccTempTablePivot)
                {
                    _stringBuilder.AppendLine(CleanTempTableIfExistsSql($"#it{columnCatalog.ModelVersionId}"));
                }
                else
                {
                    _stringBuilder.Append(")");
                }

                AppendNewLine(Indentation.Same);

                // Only rows with GroupingLevel above depth - 1 go into the union. With depth 1,
                // for example, that keeps levels 1 and above.
                var tempTablePrefix = query.UseSccTempTablePivot ? "#" : "";
                subQueryList.Add($"select * from {tempTablePrefix}cte{columnCatalog.ModelVersionId} where GroupingLevel > {depth - 1}\n");
            }
            // If no CTE has been opened yet, as in temp-table mode, typesAndInstances starts the
            // WITH clause itself.
            if (!first)
            {
                _stringBuilder.AppendLine(";with");
            }
            else
            {
                _stringBuilder.Append(",");
            }

            _stringBuilder.Append("typesAndInstances as (");
            AppendNewLine(Indentation.Inner);
            // UNION ALL needs matching columns; every part comes from VisitHierarchySelect with
            // the same query, so the column lists line up.
            _stringBuilder.Append(string.Join("UNION ALL\n", subQueryList));
            AppendNewLine(Indentation.Outer);
            _stringBuilder.Append(")");

            // Without grouping fields there are no group rows to build, so the union is the whole
            // result.
            if (groupingLength == 0)
            {
                AppendNewLine(Indentation.Same);
                AppendNewLine(Indentation.Same);
                _stringBuilder.Append("select * from typesAndInstances");
                return query;
            }

            AppendNewLine(Indentation.Same);
            _stringBuilder.Append(",groups as (");
            AppendNewLine(Indentation.Inner);
            _stringBuilder.Append($"SELECT");
            AppendNewLine(Indentation.Same);
            // Keeps the model version id when all rolled-up rows come from one version. Mixed
            // versions get int.MinValue instead.
            _stringBuilder.AppendFormat("CASE WHEN Max(ModelVersionId) = Min(ModelVersionId) THEN Max(ModelVersionId) ELSE {0} END as [ModelVersionId],", int.MinValue);
            AppendNewLine(Indentation.Same);
            VisitConsistencyValueDefinition(query, AssembleModelNameProperty);
            VisitConsistencyValueDefinition(query, "ModelVersionDataSource");
            AppendNewLine(Indentation.Same);
            if (query.WithInstances)
            {
                _stringBuilder.AppendFormat($"NULL as {AssembleIdPropertyName},");
                AppendNewLine(Indentation.Same);
                // The alias is empty because these columns are read from typesAndInstances, not
                // from the D instance rows.
                VisitConsistencyValueDefinition(query, "SourceId", true, true, "", int.MinValue);
                AppendNewLine(Indentation.Same);
                AddIdentityProviderExtras(query, alias: string.Empty);
            }
            _stringBuilder.AppendFormat($"NULL as {AssembleTypeIdPropertyName},");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("NULL as TypeId,");
            AppendNewLine(Indentation.Same);
            _stringBuilder.AppendFormat($"Sum([Count]) as Count{(query.ExcludeQuantities ? string.Empty : ",")}");
            AppendNewLine(Indentation.Same);
            if (!query.ExcludeQuantities)
            {
                VisitUnitCostAggregated(query, true, "");
                VisitTotalCostAggregated(query, "", "");
                VisitTakeoffQuantity(query, null, true, "");
            }
            _stringBuilder.Append(",");
            VisitConsistencyValueDefinition(query, "CategoryName");
            VisitConsistencyValueDefinition(query, "FamilyName");
            VisitConsistencyValueDefinition(query, "TypeName");
            VisitAssemblyCodeAggregateSelect(query, "", false, false);
            // Data tree levels come from the first federated catalog, which must exist or First
            // throws. VisitHierarchySelect does the same.
            VisitDataTreeCodeAggregateSelect(query, _federatedColumnCatalogs.First().DataTreeLevelDictionary, "", false, false);
            if (query.AdditionalColumns.Any(x => x == "ColorOverrides"))
            {
                VisitConsistencyValueDefinition(query, "ColorOverrides");
            }
            AppendNewLine(Indentation.Same);
            if (!query.ExcludeQuantities)
            {
                VisitTakeoffQuantityValue(query);
                AppendNewLine(Indentation.Same);
            }
            VisitHierarchyAdditionalColumns(query, _primaryModelVersionColumnCatalog, GetGroupLevelAdditionalColumn);
            AppendNewLine(Indentation.Same);
            VisitHierarchyGroupBySelect(query);
            AppendNewLine(Indentation.Same);
            VisitHierarchyGroupingDescriptionJustGrouping(query, !query.ExcludeQuantities);
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append($"FROM typesAndInstances");
            AppendNewLine(Indentation.Same);
            // Only type-level rows are re-aggregated. GroupingLevel equals groupingLength for type
            // rows both with and without instances, so subtotals are never counted twice.
            _stringBuilder.AppendFormat("where GroupingLevel = {0}", groupingLength);
            AppendNewLine(Indentation.Same);
            // The trailing comma and the "D." aliases are removed so the ROLLUP names the CTE's
            // output columns rather than the instance table's.
            _stringBuilder.AppendFormat("GROUP BY Rollup({0})", groupByClause.ReplaceLastOccurrence(",", "").Replace("D.", ""));
            AppendNewLine(Indentation.Outer);
            _stringBuilder.Append(")");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("select * from groups");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("UNION ALL");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("select * from typesAndInstances");
            if (!query.WithInstances)
            {
                // Without instances, only rows deeper than depth are kept from the per-catalog
                // results; the group subtotals come from the groups rollup instead.
                _stringBuilder.AppendFormat($"  where GroupingLevel > {depth}");
            }
            AppendNewLine(Indentation.Same);
            // Drops every temp table registered on the query during this visit, including each
            // #cte table.
            _stringBuilder.AppendLine(CleanQueryTempTablesSql(query));
            ExitComment();
            return query;
        }

        /// <summary>
        /// Checks tempdb for the table before truncating and dropping it, so running this against a
        /// table that does not exist is harmless. The name is inserted into the SQL text as is.
        /// </summary>
        protected static string CleanTempTableIfExistsSql(string tableName)
        {
            return 
                $@"
                IF OBJECT_ID('tempdb..{tableName}') IS NOT NULL
                BEGIN
                    TRUNCATE TABLE {tableName}
                    DROP TABLE {tableName}
                END
                ";
        }

        /// <summary>
        /// Writes one cleanup block per registered temp table. The result is an empty string when
        /// none are registered.
        /// </summary>
        protected static string CleanQueryTempTablesSql(Query query)
        {
            return string.Join(Environment.NewLine, query.TempTables.Select(CleanTempTableIfExistsSql));
        }

        /// <summary>
        /// The 'select' clause for a hierarchy style query
        /// </summary>
        protected virtual Query VisitHierarchySelect(Query query, IModelVersionColumnCatalog columnCatalog)
        {
            EnterComment();

            // In temp-table mode there is no "cteN as (" wrapper; the select ends with "into
            // #cteN" instead.
            if (!query.UseSccTempTablePivot)
            {
                _stringBuilder.AppendFormat("cte{0} as (", columnCatalog.ModelVersionId);
            }

            AppendNewLine(Indentation.Inner);
            _stringBuilder.Append("SELECT");
            AppendNewLine(Indentation.Same);
            // The model name becomes a Unicode literal, with its apostrophes escaped so the
            // literal cannot end early.
            _stringBuilder.AppendFormat(
                "{0} as ModelVersionId, N'{1}' as {2},",
                columnCatalog.ModelVersionId,
                columnCatalog.ModelName.EscapeApostropheForSql(),
                AssembleModelNameProperty);
            _stringBuilder.Append($"'{columnCatalog.Datasource}' as ModelVersionDataSource,");
            AppendNewLine(Indentation.Same);
            if (query.WithInstances)
            {
                _stringBuilder.AppendFormat($"D.{AssembleIdPropertyName} as {AssembleIdPropertyName},");
                AppendNewLine(Indentation.Same);
                VisitConsistencyValueDefinition(query, "SourceId", true, true, "D.", int.MinValue);
                AppendNewLine(Indentation.Same);
                AddIdentityProviderExtras(query, alias: "D.", columnCatalog: columnCatalog);
            }
            _stringBuilder.Append($"D.{AssembleTypeIdPropertyName} as {AssembleTypeIdPropertyName},");
            AppendNewLine(Indentation.Same);
            // Rollup rows above type level have a null type id, so TypeId is forced to null there
            // instead of showing the group's maximum.
            _stringBuilder.Append($"CASE WHEN D.{AssembleTypeIdPropertyName} IS NULL THEN NULL ELSE Max(D.TypeId) END as TypeId,");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("Count(*) as Count,");
            AppendNewLine(Indentation.Same);
            if (!query.ExcludeQuantities)
            {
                VisitUnitCostAggregated(query, true, "D.");
                VisitTotalCostAggregated(query);
                VisitTakeoffQuantity(query, null, true, "D.");
                _stringBuilder.Append(",");
            }
            VisitConsistencyValueDefinition(query, "CategoryName", true, true, "D.");
            VisitConsistencyValueDefinition(query, "FamilyName", true, true, "D.");
            VisitConsistencyValueDefinition(query, "TypeName", true, true, "D.");
            VisitAssemblyCodeAggregateSelect(query, "D.", false, true);
            VisitDataTreeCodeAggregateSelect(query, _federatedColumnCatalogs.First().DataTreeLevelDictionary, "", false, true);
            if (query.AdditionalColumns.Any(x => x == "ColorOverrides"))
            {
                VisitColorOverridesAggregateSelect(query, columnCatalog);
            }
            if (!query.ExcludeQuantities)
            {
                VisitTakeoffQuantityValue(query, "D.");
            }
            VisitHierarchyAdditionalColumns(query, columnCatalog);
            AppendNewLine(Indentation.Same);
            VisitHierarchyGroupBySelect(query, "D.");
            AppendNewLine(Indentation.Same);
            VisitHierarchyGroupingDescription(query, !query.ExcludeQuantities, true, true);
            // The INTO clause follows the select list, and the caller then appends FROM, which
            // matches SELECT ... INTO ... FROM order.
            if (query.UseSccTempTablePivot)
            {
                AppendNewLine(Indentation.Same);
                _stringBuilder.AppendLine($"into #cte{columnCatalog.ModelVersionId}");
                // Registering the table lets CleanQueryTempTablesSql drop it at the end of the
                // script.
                query.AddTempTable($"#cte{columnCatalog.ModelVersionId}");
            }
            AppendNewLine(Indentation.Outer);
            ExitComment();

            return query;
        }

        /// <summary>
        /// Visits a grouping context for a hierarchy query
        /// </summary>
        protected virtual Query VisitHierarchyGroupingDescription(Query query, bool withStartingComma = true, bool includeTypeId = true, bool withCollate = false)
        {
            EnterComment();
            var groupingLevels = new List<string>();
            // Copies the field list so that appending ModelVersionPair does not change the query's
            // own specification. A null GroupSpecification throws here.
            var orderedGroups = new GroupSpecification() { GroupByFieldsAndValues = new List<Tuple<string, string>>(query.GroupSpecification.GroupByFieldsAndValues) };
            if (query.IsComparison)
            {
                // adding the ModelVersionPair name to denote group name by case name
                orderedGroups.GroupByFieldsAndValues.Add(new Tuple<string, string>("ModelVersionPair", null));
            }
            // Each field maps to its index minus one, so the first field rolled up gives -1. The
            // case-sensitive collation makes the GROUPING argument match a GROUP BY expression
            // written with that collation; ModelVersionPair is left without it.
            groupingLevels.AddRange(orderedGroups.GroupByFieldsAndValues.Select((groupingLevel, level) =>
                $"WHEN (GROUPING({(query.IsComparison ? string.Empty : "D.")}[{groupingLevel.Item1}] {(withCollate && groupingLevel.Item1 != "ModelVersionPair" ? "Collate SQL_Latin1_General_CP1_CS_AS" : string.Empty)})=1) THEN {level - 1} "));
            _stringBuilder.AppendFormat("{0}CASE", withStartingComma ? "," : string.Empty);
            _stringBuilder.AppendLine();
            // In comparisons this count includes the added ModelVersionPair level.
            var typeIdLevel = groupingLevels.Count;
            if (includeTypeId)
            {
                // With two fields and no instances, rows with the first field rolled up get -1,
                // with the second rolled up 0, with the type id rolled up 1, and otherwise 2. With
                // instances the instance rollup takes level 2 and full detail becomes 3.
                _stringBuilder.AppendFormat(@"{0}
                    WHEN (GROUPING({4}{5})=1) THEN  {1}
                    {3}
                    ELSE {2} 
                    END AS GroupingLevel{6}",
                    string.Join(Environment.NewLine, groupingLevels),
                    typeIdLevel - 1,
                    typeIdLevel + (query.WithInstances ? 1 : 0),
                    query.WithInstances ? $"WHEN (GROUPING({(query.IsComparison ? string.Empty : "D.")}{AssembleIdPropertyName})=1) THEN {typeIdLevel}" : string.Empty,
                    query.IsComparison ? string.Empty : "D.",
                    AssembleTypeIdPropertyName,
                    query.IsComparison ? "Interim" : null);
            }
            else
            {
                // Without a type-id check, full-detail rows fall to the ELSE level, one past the
                // last field index, or one more again when instances are included.
                _stringBuilder.AppendFormat(@"{0}                    
                    ELSE {1} 
                    END AS GroupingLevel{2}",
                    string.Join(Environment.NewLine, groupingLevels),
                    typeIdLevel - 1 + (query.WithInstances ? 1 : 0),
                    query.IsComparison ? "Interim" : null);
            }
            ExitComment();

            return query;
        }

        /// <summary>
        /// Bootstrap the temp table for comparison types
        /// </summary>
        protected virtual void CreateAndPopulateTypeTakeoffLookup()
        {
            // The lookup table is dropped and recreated before any inserts, so repeated scripts
            // start from an empty table. Each comparison pair then adds insert statements for both
            // its primary and secondary catalogs.
            this._stringBuilder
                .AppendLine(DropTempTable(VARIANCE_TYPE_TAKEOFFS_TEMP_TABLE_NAME))
                .AppendLine()
                .AppendLine(@"create table #takeoffTypes ( VersionId int, TakeoffQuantity nvarchar(128), TypeId bigint, CategoryId int, UniqueTypeId nvarchar(255))")
                .AppendLine();
            foreach (var item in this._comparisonVersionPairs)
            {
                this.AddTakeoffTypeInserts(item.PrimaryVersionColumnCatalog);
                this.AddTakeoffTypeInserts(item.SecondaryVersionColumnCatalog);
            }
        }

        #endregion
    }

    #endregion
}
