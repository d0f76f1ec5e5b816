/*
 * Emits SQL fragments into the shared _stringBuilder. These cover select-list columns for assembly
 * code levels, data tree codes, color overrides, takeoff quantities and hierarchy grouping, plus
 * the LEFT JOINs those columns read from. Most methods wrap their output in
 * EnterComment/ExitComment and return the same query, so calls can be chained. Select and join
 * methods are meant to be used as pairs sharing aliases: "AC" from GetAssembleCodeJoin, "IC" from
 * VisitColorOverridesJoin, and [Column_TreeId] from VisitDataTreeCodeJoin. Some fragments start
 * with a comma and the color override selects end with one, so the caller must place them between
 * other select items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Assemble.Common.Extensions;
using Assemble.Domain;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Schema;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;


namespace Assemble.Data.Readers
{
    public partial class SqlQueryVisitor
    {
        /// <summary>
        /// Writes a definition for each requested assembly code level, then for custom assembly
        /// code columns. Then, when any of these was written, it also writes the raw AssemblyCode
        /// column from the data alias. That column is skipped when it is already requested or used
        /// by the where clause.
        /// </summary>
        protected virtual Query VisitAssemblyCodeAggregateSelect(Query query, string dataAlias = "D.", bool includeGroupColumns = true, bool useAssemblyCodeAlias = true)
        {
            EnterComment();
            var written = false;
            // Levels are 1-based and inclusive, so with AssemblyCodeMaxLevel 3 the names checked
            // are the prefix followed by 1, 2 and 3.
            for (var i = 1; i <= query.AssemblyCodeMaxLevel; i++)
            {
                var propName = Constants.AssemblyCodeLevelPropertyNamePrefix + i;
                if (query.ContainsExtraColumns(propName, includeGroupColumns))
                {
                    // "AC." matches the alias of the pivot table joined by GetAssembleCodeJoin; an
                    // empty alias is used when the caller passes false.
                    VisitConsistencyValueDefinition(query, propName, alias: useAssemblyCodeAlias ?
                        "AC." : "");
                    this.AppendNewLine();
                    written = true;
                }
            }

            foreach (var column in _primaryModelVersionColumnCatalog.AssemblyCodeCustomColumns)
            {
                // && binds tighter than ||, so a column requested as an extra column is always
                // written. A column only referenced by the where clause is written only when the
                // group select list does not already contain it.
                if (query.ContainsExtraColumns(column.Name, includeGroupColumns)
                    || query.GetWhereClauseGenerator(_primaryModelVersionColumnCatalog).ColumnNames.Any(columnName => columnName == column.Name)
                        && !query.GroupSpecification.SelectList.Contains(column.Name))
                {
                    VisitConsistencyValueDefinition(query, column.Name, alias: useAssemblyCodeAlias ?
                        "AC." : "");
                    this.AppendNewLine();
                    written = true;
                }
            }
            // AssemblyCode is added only once, and only when it is neither an extra column nor a
            // where-clause column, so the select list never names it twice.
            if (written && !query.ContainsExtraColumns("AssemblyCode"))
            {
                if (query.GetWhereClauseGenerator(_primaryModelVersionColumnCatalog).ColumnNames.All(columnName => columnName != "AssemblyCode"))
                {
                    VisitConsistencyValueDefinition(query, "AssemblyCode", alias: dataAlias);
                    this.AppendNewLine();
                }
            }
            ExitComment();
            return query;
        }

        /// <summary>
        /// Writes a definition only for additional columns that are both requested and keys of
        /// dataTreeLevelDict. Other additional columns are left to the hierarchy additional-column
        /// methods, which exclude data tree level columns.
        /// </summary>
        protected virtual Query VisitDataTreeCodeAggregateSelect(Query query, Dictionary<string, DataTreeLevel> dataTreeLevelDict, string dataAlias = "D.", bool includeGroupColumns = true, bool useDataTreeCodeAlias = true)
        {
            EnterComment();
            foreach (var col in query.AdditionalColumns)
            {
                if (query.ContainsExtraColumns(col, includeGroupColumns) && dataTreeLevelDict.TryGetValue(col, out var level))
                {
                    VisitConsistencyValueDefinition(query, col, alias: useDataTreeCodeAlias ?
                        dataAlias : "");
                    this.AppendNewLine();
                }
            }
     
            ExitComment();
            return query;
        }

        /// <summary>
        /// Appends whatever GetAssembleCodeJoin returns, which is an empty string when no assembly
        /// code column is needed.
        /// </summary>
        protected virtual Query VisitAssemblyCodeJoin(Query query, string dataAlias = "D.")
        {
            EnterComment();
            

            _stringBuilder.Append(GetAssembleCodeJoin(query, _primaryModelVersionColumnCatalog, dataAlias));
            ExitComment();
            return query;
        }

        /// <summary>
        /// Joins one parent codes table per distinct (column, data tree id) pair, so repeated
        /// levels cannot produce duplicate aliases. For column Zone and tree 7 the alias is
        /// [Zone_7]; it is joined on [Zone_7].[Code] = D.[Zone], and the table is #parent_codes_7
        /// when temp tables are used.
        /// </summary>
        protected virtual Query VisitDataTreeCodeJoin(Query query, IModelVersionColumnCatalog columnCatalog, string dataAlias = "D.")
        {
            foreach (var dataTree in GetInUseDataTreeLevels(query, columnCatalog).Select(x => (x.Value.ColumnName, x.Value.DataTreeId)).Distinct())
            {
                var tableName = DataTreeParentCodesName(query, dataTree.DataTreeId);
                AppendNewLine();
                _stringBuilder.AppendLine($@"LEFT JOIN {tableName} as [{dataTree.ColumnName}_{dataTree.DataTreeId}] on [{dataTree.ColumnName}_{dataTree.DataTreeId}].[Code] = {dataAlias}[{dataTree.ColumnName}]");

            }
            return query;
        }

        /// <summary>
        /// Returns an empty string unless the query uses assembly code levels or some custom
        /// assembly code column is needed. A column counts as needed when it is an extra column, a
        /// property name, or a where-clause column. Otherwise it returns a LEFT OUTER JOIN aliased
        /// AC, surrounded by line breaks. dataAlias is placed directly before AssemblyCode, so it
        /// must include its trailing dot.
        /// </summary>
        public static string GetAssembleCodeJoin(Query query, IModelVersionColumnCatalog columnCatalog, string dataAlias = "D.")
        {
            var sb = new StringBuilder();

            // PropertyNames may be null, and the null check keeps that case from throwing.
            if (query.ContainsAssemblyCodeLevels || columnCatalog.AssemblyCodeCustomColumns
                    .Any(column => query.ContainsExtraColumns(column.Name)
                        || query.PropertyNames != null && query.PropertyNames.Any(x => x == column.Name))
                || columnCatalog.AssemblyCodeCustomColumns
                    .Any(column => query.GetWhereClauseGenerator(columnCatalog).ColumnNames.Any(columnName => columnName == column.Name)))
            {
                sb.AppendLine();
                // When a project id is set, the join reads that project's pivot table; otherwise
                // it reads the default pivot.
                if (query.AssemblyCodeProjectId != null)
                {
                    sb.Append("LEFT OUTER JOIN [AssemblyCodePivot].[Project{0}] as AC on {1}AssemblyCode = AC.Code"
                    .Formatter(query.AssemblyCodeProjectId.Value, dataAlias));
                }
                else
                {
                    sb.Append("LEFT OUTER JOIN [AssemblyCodePivot].[Default] as AC on {0}AssemblyCode = AC.Code"
                    .Formatter(dataAlias));
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }


        /// <summary>
        /// Does nothing when the catalog has no instance colors or the query is a comparison. Each
        /// color component is cast to varchar(3) without padding, so red 255, green 0, blue 12
        /// becomes "255,0,12".
        /// </summary>
        protected virtual Query VisitColorOverridesSelect(Query query, IModelVersionColumnCatalog columnCatalog, string dataAlias = "CO.")
        {
            EnterComment();
            if (columnCatalog.HasInstanceColors && !query.IsComparison)
            {
                // These query types get the per-row color string with no aggregation.
                if (query.QueryType == QueryType.ModelVersionCompareFlatNoPaging 
                    || query.QueryType == QueryType.ModelVersionFlatComparisonCount
                    || query.QueryType == QueryType.ModelVersionCompareHierarchy)
                {
                    _stringBuilder.Append("[ColorOverrides] = cast(IC.Red as varchar(3)) +','+ cast(IC.Green as varchar(3)) +','+ cast(IC.Blue as varchar(3)),");
                }
                else
                {
                    // If every row has the same color, or no row has one, MAX equals MIN and the
                    // common color is returned. In the no-color case MAX skips nulls, so the
                    // result is NULL. Rows without a color stand in as '000,000,000', which
                    // differs from a real black "0,0,0", so mixing uncolored and black rows yields
                    // MultipleValues.
                    _stringBuilder.AppendFormat(@"[ColorOverrides] = CASE WHEN MAX(ISNULL(cast(IC.Red as varchar(3)) +','+ cast(IC.Green as varchar(3)) +','+ cast(IC.Blue as varchar(3)), '000,000,000')) = MIN(ISNULL(cast(IC.Red as varchar(3)) +','+ cast(IC.Green as varchar(3)) +','+ cast(IC.Blue as varchar(3)), '000,000,000')) THEN max(cast(IC.Red as varchar(3)) +','+ cast(IC.Green as varchar(3)) +','+ cast(IC.Blue as varchar(3))) ELSE '{0}' END,", UnitDataConstants.MultipleValues);
                }
                
                this.AppendNewLine();
            }
            ExitComment();
            return query;
        }

        /// <summary>
        /// Uses the same aggregate expression as VisitColorOverridesSelect, but only checks
        /// HasInstanceColors and not the comparison flag or query type.
        /// </summary>
        protected virtual Query VisitColorOverridesAggregateSelect(Query query, IModelVersionColumnCatalog columnCatalog)
        {
            EnterComment();
            if (columnCatalog.HasInstanceColors)
            {
                _stringBuilder.AppendFormat(@"[ColorOverrides] = CASE WHEN MAX(ISNULL(cast(IC.Red as varchar(3)) +','+ cast(IC.Green as varchar(3)) +','+ cast(IC.Blue as varchar(3)), '000,000,000')) = MIN(ISNULL(cast(IC.Red as varchar(3)) +','+ cast(IC.Green as varchar(3)) +','+ cast(IC.Blue as varchar(3)), '000,000,000')) THEN max(cast(IC.Red as varchar(3)) +','+ cast(IC.Green as varchar(3)) +','+ cast(IC.Blue as varchar(3))) ELSE '{0}' END,", UnitDataConstants.MultipleValues);
               
                this.AppendNewLine();
            }
            ExitComment();
            return query;
        }

        protected string SccPivotName(Query query, IModelVersionColumnCatalog columnCatalog)
        {
            var modifier = (query.UseSccTempTablePivot ? "#" : (query.UseSccTvpPivot ? "@" : ""));
            return $"{modifier}it{columnCatalog.ModelVersionId}";
        }

        /// <summary>
        /// Tree 7 yields "#parent_codes_7" with temp tables and "parent_codes_7" without.
        /// </summary>
        protected string DataTreeParentCodesName(Query query, int dataTreeId)
        {
            return $"{(query.UseTempTableForDataTree ? "#" : "")}parent_codes_{dataTreeId}";
        }

        /// <summary>
        /// Unlike the other join methods, dataAlias here has no trailing dot. The join matches only
        /// data rows whose IsType is 0, linking the pivot's SourceId to the row's type key column.
        /// </summary>
        protected virtual Query VisitSourceColumnCatalogCteJoin(Query query, IModelVersionColumnCatalog columnCatalog, string alias = "scc", string dataAlias = "D")
        {
            if (columnCatalog.UseSourceColumnCatalog(query))
            {
                AppendNewLine();
                var pivot = SccPivotName(query, columnCatalog);
                _stringBuilder.Append($"LEFT OUTER JOIN {pivot} as {alias} on {dataAlias}.IsType = 0 AND {alias}.SourceId = {dataAlias}.{query.UniqueIdProvider.TypeKey} ");
                AppendNewLine();
            }
            return query;
        }

        /// <summary>
        /// Skipped for comparisons, for HierarchyGrouping queries, and when the catalog has no
        /// instance colors. The join condition compares the catalog's InstanceColors foreign key
        /// with the id expression the unique id provider builds for alias "D".
        /// </summary>
        protected virtual Query VisitColorOverridesJoin(Query query, IModelVersionColumnCatalog columnCatalog, string dataAlias = "IC.")
        {
            EnterComment();
            if (!query.IsComparison && query.QueryType != QueryType.HierarchyGrouping && columnCatalog.HasInstanceColors)
            {
                AppendNewLine();
                _stringBuilder.AppendFormat("LEFT OUTER JOIN [{0}].[InstanceColors] as IC on IC.{1} = {2}", columnCatalog.Schema, columnCatalog.UniqueIdProvider.InstanceColorsForeignKey, columnCatalog.UniqueIdProvider.Id("D", 0));
                AppendNewLine();
            }
            ExitComment();
            return query;
        }

        /// <summary>
        /// The sum is returned only when every row has the same TakeoffQuantity (NULL counts as '')
        /// and no TakeoffQuantityValue is NULL, as checked by Count(column) = Count(*). Rows "m2"/3
        /// and "m2"/4 give 7; rows "m2" and "m3" give NULL.
        /// </summary>
        protected virtual Query VisitTakeoffQuantityValue(Query query, string alias = "D.")
        {
            EnterComment();
            _stringBuilder.AppendFormat("TakeoffQuantityValue = CASE WHEN Max(ISNULL({0}TakeoffQuantity,'')) = MIN(ISNULL({0}TakeoffQuantity,'')) AND Count(TakeoffQuantityValue) = Count(*) THEN Sum(TakeoffQuantityValue) ELSE NULL END", alias);
            AppendNewLine();
            ExitComment();
            return query;
        }

        /// <summary>
        /// Writes aggregate expressions for additional columns that no other method covers. Total
        /// cost, assembly code levels, ColorOverrides, base columns, grouping columns, custom
        /// assembly code columns (compared in lower case) and data tree level columns are all left
        /// out. Each remaining column can produce several expressions through aggregationFunction,
        /// and they are joined with ", " behind one leading comma.
        /// </summary>
        protected virtual Query VisitHierarchyAdditionalColumns(Query query, IModelVersionColumnCatalog columnCatalog, Func<string, Query, IModelVersionColumnCatalog, IEnumerable<string>> aggregationFunction = null)
        {
            var groupingColumns = query.GroupSpecification != null ? query.GroupSpecification.GroupByFieldsAndValues.Select(x => x.Item1).Where(x => !BaseColumns.Contains(x.ToLowerInvariant())).ToList() : new List<string>();
            if (query.AdditionalColumns.Any(x => x != Constants.TotalCostPropertyName))
            {
                var alreadyIncluded = BaseColumns.Concat(groupingColumns.Select(x => x.ToLowerInvariant())).Concat(columnCatalog.AssemblyCodeCustomColumns.Select(x => x.Name.ToLowerInvariant()));

                // A caller-supplied function wins; otherwise comparisons use the variance form and
                // other queries the item-level form.
                aggregationFunction = aggregationFunction ?? (query.IsComparison ? GetVarianceAdditionalColumn : GetItemLevelAdditionalColumn);
                var aggregateAdditionalColumns = string.Join(", ",
                                                query
                                                    .AdditionalColumns.Where(x =>
                                                        x != Constants.TotalCostPropertyName
                                                        && !x.Contains("AssemblyCodeLevel")
                                                        && x != "ColorOverrides"
                                                        && !alreadyIncluded.Contains(x.ToLowerInvariant())
                                                        && !columnCatalog.DataTreeLevelDictionary.ContainsKey(x))
                                                    .SelectMany(x => aggregationFunction(x, query, columnCatalog)));

                if (!string.IsNullOrWhiteSpace(aggregateAdditionalColumns))
                {
                    _stringBuilder.AppendFormat(",{0}", aggregateAdditionalColumns);
                }
            }
            return query;
        }

        /// <summary>
        /// Behaves like the overload above when given a null aggregationFunction, always choosing
        /// the function from IsComparison.
        /// </summary>
        protected virtual Query VisitHierarchyAdditionalColumns(Query query, IModelVersionColumnCatalog columnCatalog)
        {
            Func<string, Query, IModelVersionColumnCatalog, IEnumerable<string>> aggregationFunction = null;
            var groupingColumns = query.GroupSpecification != null ? query.GroupSpecification.GroupByFieldsAndValues.Select(x => x.Item1).Where(x => !BaseColumns.Contains(x.ToLowerInvariant())).ToList() : new List<string>();
            if (query.AdditionalColumns.Any(x => x != Constants.TotalCostPropertyName))
            {
                var alreadyIncluded = BaseColumns.Concat(groupingColumns.Select(x => x.ToLowerInvariant())).Concat(columnCatalog.AssemblyCodeCustomColumns.Select(x => x.Name.ToLowerInvariant()));

                aggregationFunction = query.IsComparison ? GetVarianceAdditionalColumn : GetItemLevelAdditionalColumn;
                var aggregateAdditionalColumns = string.Join(", ",
                                                query
                                                    .AdditionalColumns.Where(x =>
                                                        x != Constants.TotalCostPropertyName
                                                        && !x.Contains("AssemblyCodeLevel")
                                                        && x != "ColorOverrides"
                                                        && !alreadyIncluded.Contains(x.ToLowerInvariant())
                                                        && !columnCatalog.DataTreeLevelDictionary.ContainsKey(x))
                                                    .SelectMany(x => aggregationFunction(x, query, columnCatalog)));

                if (!string.IsNullOrWhiteSpace(aggregateAdditionalColumns))
                {
                    _stringBuilder.AppendFormat(",{0}", aggregateAdditionalColumns);
                }
            }
            return query;
        }

        /// <summary>
        /// The names are lower case, so callers must lower-case what they compare against them.
        /// "handle" is included only when ShouldHaveHandle is true for the query.
        /// </summary>
        protected IEnumerable<string> GetBaseColumns(Query query)
        {
            var baseQueries = new List<string>() { "count", "takeoffquantity", "typeid", "categoryname", "typename", Constants.AssembleModelNameProperty.ToLowerInvariant(), "familyname", "instancedifference", "combinedinstancedifference", "unitcost", Constants.TotalCostPropertyName.ToLowerInvariant() };

            if(ShouldHaveHandle(query))
            {
                baseQueries.Add("handle");
            }
            return baseQueries;
        }

        /// <summary>
        /// Writes the non-base grouping field names bare, without alias or brackets, after a
        /// leading comma.
        /// </summary>
        protected virtual Query VisitHierarchyVarianceGroupBySelect(Query query, IModelVersionColumnCatalog columnCatalog)
        {
            var baseColumns = GetBaseColumns(query);
            var groupingColumns = query.GroupSpecification != null ? query.GroupSpecification.GroupByFieldsAndValues.Select(x => x.Item1).Where(x => !baseColumns.Contains(x.ToLowerInvariant())).ToList() : new List<string>();
            var groupColumns = string.Join(", ", groupingColumns);

            if (!string.IsNullOrWhiteSpace(groupColumns))
            {
                _stringBuilder.AppendFormat(",{0}", groupColumns);
            }

            
            return query;
        }

        /// <summary>
        /// For each non-base grouping field, takes B's value when A has no SourceId and A's value
        /// otherwise, and keeps the field name as the alias. AssemblyDescription is wrapped in
        /// UPPER on both sides.
        /// </summary>
        protected virtual Query VisitHierarchyVarianceGroupBySelect(Query query)
        {
            EnterComment();
            var baseColumns = GetBaseColumns(query);
            var groupingColumns = query.GroupSpecification != null ? query.GroupSpecification.GroupByFieldsAndValues.Where(x => !baseColumns.Contains(x.Item1.ToLowerInvariant())).Select(x =>
            $"CASE WHEN A.SourceId is null THEN  {(x.Item1 == "AssemblyDescription" ? "UPPER(" : string.Empty)}B.[{x.Item1}]{(x.Item1 == "AssemblyDescription" ? ")" : string.Empty)} ELSE {(x.Item1 == "AssemblyDescription" ? "UPPER(" : string.Empty)}A.[{x.Item1}]{(x.Item1 == "AssemblyDescription" ? ")" : string.Empty)} END as [{x.Item1}] ").ToList() : new List<string>();
            var groupColumns = string.Join(", ", groupingColumns);

            if (!string.IsNullOrWhiteSpace(groupColumns))
            {
                _stringBuilder.AppendFormat(",{0}", groupColumns);
            }
            ExitComment();
            return query;
        }

        /// <summary>
        /// With collate set, the collated expression loses its column name, so it is re-aliased.
        /// For example, field Level with alias "D." gives D.[Level] Collate
        /// SQL_Latin1_General_CP1_CS_AS as [Level].
        /// </summary>
        protected virtual Query VisitHierarchyGroupBySelect(Query query, string alias = "D.", bool collate = false)
        {
            EnterComment();
            var baseColumns = GetBaseColumns(query);
            var groupingColumns = query.GroupSpecification != null ? query.GroupSpecification.GroupByFieldsAndValues.Select(x => x.Item1).Where(x => !baseColumns.Contains(x.ToLowerInvariant())).ToList() : new List<string>();
            var groupColumns = string.Join(", ", groupingColumns.Select(x => $"{alias}[{x}] {(collate ? $"Collate SQL_Latin1_General_CP1_CS_AS"+ $" as [{x}]" : string.Empty)}"));

            if (!string.IsNullOrWhiteSpace(groupColumns))
            {
                _stringBuilder.AppendFormat(",{0}", groupColumns);
            }
            ExitComment();
            return query;
        }

        /// <summary>
        /// With N grouping fields, a row where TypeId is rolled up gets level N-1. With
        /// WithInstances, a row where SourceId is rolled up gets N and every other row gets N+1;
        /// without it, every other row gets N. For example, N=2 with instances gives 1, 2 and 3.
        /// TypeId is tested first, so it wins when both are rolled up.
        /// </summary>
        protected virtual Query VisitHierarchyGroupingTypesAndInstances(Query query)
        {
            EnterComment();
            var lastGroup = 0;
            if (query.GroupSpecification != null)
            {
                lastGroup = query.GroupSpecification.GroupByFieldsAndValues.Count;
            }
            // {0} and {1} are the TypeId level and the ELSE level, {2} is the optional SourceId
            // branch, and {3} is the "D." prefix, which is dropped for comparisons.
            _stringBuilder.AppendFormat(",CASE \r\n                    WHEN (GROUPING({3}TypeId)=1) THEN  {0}\r\n                    {2}\r\n                    ELSE {1} \r\n                    END AS GroupingLevel",
                lastGroup - 1,
                lastGroup + (query.WithInstances == true ? 1 : 0),
                query.WithInstances ? $"WHEN (GROUPING({(query.IsComparison ? string.Empty : "D.")}SourceId)=1) THEN {lastGroup}" : string.Empty,
                query.IsComparison ? string.Empty : "D.");
         
            ExitComment();
            return query;
        }

        protected virtual Query VisitHierarchyGroupingDescriptionJustGrouping(Query query, bool withStartingComma = true, bool withCollate = false)
        {
            EnterComment();
            var dynamicSql = new List<string>();
            if (query.GroupSpecification != null)
            {
                // Select's index is zero-based, so fields [Category, Family] map to -1 and 0, with
                // ELSE 1. The first matching WHEN wins. withCollate must match
                // VisitHierarchyGroupBySelect's collate flag, because SQL Server requires the
                // GROUPING argument to match a GROUP BY expression.
                dynamicSql.AddRange(query.GroupSpecification.GroupByFieldsAndValues.Select((groupingLevel, level) =>
                $"WHEN (GROUPING([{groupingLevel.Item1}] {(withCollate? "Collate SQL_Latin1_General_CP1_CS_AS" : string.Empty)})=1) THEN {level - 1} "));
            }

            _stringBuilder.AppendFormat("{2}CASE \r\n                    {0}\r\n                    ELSE {1} \r\n                    END AS GroupingLevel",
                string.Join(Environment.NewLine, dynamicSql),
                dynamicSql.Count - 1,
                withStartingComma ? "," : string.Empty);
           
            ExitComment();
            return query;
        }
        protected virtual Query VisitQuantityColumnsCountNotNullSelect(Query query, IModelVersionColumnCatalog columnCatalog, string prefix = null)
        {
            EnterComment();
            // We don't want a LEFT JOIN QTO vs. Model comparison to show any QTO TakeoffQuantity that doesn't exist in Model
            var counts = string.Join(",", columnCatalog.QuantityMetadata.Where(x => x.Key != "Count").Select(x => string.Format($"CASE WHEN SUM(CASE WHEN D.[{{0}}] IS NULL THEN NULL ELSE 1 END) = Count(*) THEN 1 ELSE NULL END as [{{1}}{{0}}]", x.Key, prefix ?? string.Empty)));
            if (!string.IsNullOrWhiteSpace(counts))
            {
                _stringBuilder.AppendFormat(",{0}", counts);
            }

            ExitComment();
            return query;
        }
        protected virtual Query VisitAllColumnsCountNotNullSelect(Query query, IModelVersionColumnCatalog columnCatalog, string prefix = null)
        {
            EnterComment();
            // We don't want other counts to show "True" if there is no instance actually in this model
            var counts = string.Join(",", columnCatalog.Metadata.Where(x => x.PropertyName != "Count").Select(x =>
                    string.Format($"CASE WHEN SUM(CASE WHEN D.[{{0}}] IS NULL THEN 0 ELSE 1 END) > 0 THEN 1 ELSE NULL END as [{{1}}{{0}}]", x.PropertyName, prefix ?? string.Empty)));

            if (!string.IsNullOrWhiteSpace(counts))
            {
                _stringBuilder.AppendFormat(",{0}", counts);
            }

            ExitComment();
            return query;
        }
    }

}
