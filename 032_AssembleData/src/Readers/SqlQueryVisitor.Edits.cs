/*
 * Builds T-SQL text for takeoff edits and for item-level aggregate queries. Instance Visit methods
 * append to the shared _stringBuilder between EnterComment and ExitComment and return the query
 * unchanged, while the static Get helpers return SQL strings that need no visitor instance. An
 * edit batch is built in order: VisitContainedObjects declares @updates and fills it with the rows
 * matched by GetWhereClauseForEdit, then VisitContextualUpdate emits UPDATE statements that join
 * back to @updates and record changed ids into @updated. The aggregation helpers collapse each
 * column in a group to its one shared value, or to a marker when the group's rows disagree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Assemble.Domain;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Schema;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using DateTime = System.DateTime;
using Assemble.Common.Extensions;


namespace Assemble.Data.Readers
{
    public partial class SqlQueryVisitor {
        /// <summary>
        /// Appends one "alias[column] = value" assignment. Closing brackets in the name are
        /// doubled, so a name such as a]b becomes [a]]b] and stays one bracketed identifier. A null
        /// value becomes SQL NULL whatever IsNumeric says, and numeric values are written unquoted.
        /// Any other value is cast to string, which throws InvalidCastException for other types,
        /// and is written as an N'...' Unicode literal after EscapeApostropheForSql.
        /// </summary>
        private void CreateUpdatePairsStrings(List<string> updatePairs, MutableTakeoffValue mutableValue, string alias = null) {
            alias ??= string.Empty;
            var columnName = (mutableValue.Name ?? string.Empty).Replace("]", "]]");
            if (mutableValue.Value == null) {
                updatePairs.Add($"{alias}[{columnName}] = NULL");
            }
            else if (mutableValue.IsNumeric) {
                updatePairs.Add($"{alias}[{columnName}] = {FormatNumericValue(mutableValue.Value)}");
            }
            else {
                updatePairs.Add($"{alias}[{columnName}] = N'{((string)mutableValue.Value).EscapeApostropheForSql()}'");
            }
        }

        private static string FormatNumericValue(object value) {
            return value switch {
                sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal
                    => ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture),
                _ => Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// Flattens each update into its own assignment followed by those of its
        /// RelatedTableValues, all with the same alias. For example, A with related value R,
        /// followed by B, gives the assignments for A, R and B in that order.
        /// </summary>
        private List<string> CreateUpdatePairs(List<MutableTakeoffValue> dataUpdates, string alias = null) {
            return dataUpdates.SelectMany(mutableValue => {
                var updatePairs = new List<string>();

                CreateUpdatePairsStrings(updatePairs, mutableValue, alias);

                foreach (var relatedValue in mutableValue.RelatedTableValues) {
                    CreateUpdatePairsStrings(updatePairs, relatedValue, alias);
                }

                return updatePairs;
            }).ToList();
        }

        protected virtual Query VisitContextualUpdate(EditQuery query, IEnumerable<MutableTakeoffValue> updates, string context) {
            EnterComment();

            var dataColumns = _primaryModelVersionColumnCatalog.DataMetadata;
            var quantityColumns = _primaryModelVersionColumnCatalog.QuantityMetadataWithCurrency;

            var dataUpdates = new List<MutableTakeoffValue>();
            var quantityUpdates = new List<MutableTakeoffValue>();

            // Routes each value by its name. Names in DataMetadata, and quantity columns whose
            // Source is Computed, go to quantityUpdates, which is written through alias D on the
            // Data table. Every other name goes to dataUpdates, written through alias Q on the
            // Quantity table, and that includes names found in neither catalog.
            foreach (var mutableValue in updates) {
                if (dataColumns.ContainsKey(mutableValue.Name)) {
                    quantityUpdates.Add(mutableValue);
                    continue;
                }

                if (quantityColumns.TryGetValue(mutableValue.Name, out var quantityPropMetadata) && quantityPropMetadata.Source == PropertySource.Computed) {
                    quantityUpdates.Add(mutableValue);
                    continue;
                }

                dataUpdates.Add(mutableValue);
            }

            // The OUTPUT clause copies the id, type id and current server time of each modified
            // row into @updated. Merged models report the PK column as Id instead of SourceId.
            var output = "OUTPUT\n";

            if (_primaryModelVersionColumnCatalog.IsMergedModel) {
                output += "inserted.PK as Id";
            }
            else {
                output += "inserted.SourceId as Id";
            }
            
            output += "\n,inserted.TypeId as TypeId\n,GetDate() as ModifiedDate\nINTO @updated";

            // When both lists are empty the method returns here without appending any UPDATE
            // statement.
            if (!quantityUpdates.Any() && !dataUpdates.Any()) {
                return query;
            }

            // In a "type" context, compared case-insensitively, a row matches when it is the
            // edited row, is the type row of an edited instance, or shares the edited row's
            // TypeId. One type edit therefore reaches the type row and all of its instances. Any
            // other context matches only the edited rows themselves.
            var joinClause = "inner join @updates as ids on ";
            if (context.Equals("type", StringComparison.OrdinalIgnoreCase)) {
                joinClause += "(ids.Id = D.SourceId or ids.TypeId = D.SourceId or ids.TypeId = D.TypeId)";
            }
            else {
                joinClause += "ids.Id = D.SourceId";
            }

            // For merged models the join also requires the same SourceDocumentId, so a row is
            // updated only when both its SourceId and its source document match an entry in
            // @updates.
            if (_primaryModelVersionColumnCatalog.IsMergedModel)
            {
                joinClause += "\nand ids.SourceDocumentId = D.SourceDocumentId";
            }

            // Emits UPDATE D, then SET, then OUTPUT, then FROM Data D joined to @updates. T-SQL
            // requires the OUTPUT clause between SET and FROM, which is why output is appended at
            // this point.
            if (quantityUpdates.Any()) {
                AppendNewLine(Indentation.Same);
                _stringBuilder.Append("UPDATE D");
                AppendNewLine(Indentation.Same);

                _stringBuilder.Append("SET");
                AppendNewLine(Indentation.Same);
                _stringBuilder.Append(string.Join(", ", CreateUpdatePairs(quantityUpdates, "D.")));
                AppendNewLine(Indentation.Same);

                _stringBuilder.Append(output);
                AppendNewLine(Indentation.Same);
                _stringBuilder.Append($"FROM [{_primaryModelVersionColumnCatalog.Schema}].[Data] D");
                AppendNewLine(Indentation.Same);
                _stringBuilder.Append(joinClause);
                AppendNewLine(Indentation.Same);
                AppendNewLine(Indentation.Same);
            }

            // The second statement updates Quantity rows and reaches the Data row through the
            // shared PK, so the same join on D columns can be reused. Each statement writes its
            // own rows into @updated, so a row touched by both statements appears there twice.
            if (dataUpdates.Any()) {
                _stringBuilder.AppendFormat("UPDATE Q ");
                AppendNewLine(Indentation.Same);

                _stringBuilder.Append("SET");
                AppendNewLine(Indentation.Same);
                _stringBuilder.Append(string.Join(", ", CreateUpdatePairs(dataUpdates, "Q.")));
                AppendNewLine(Indentation.Same);

                _stringBuilder.Append(output);
                AppendNewLine(Indentation.Same);
                _stringBuilder.Append($"FROM [{_primaryModelVersionColumnCatalog.Schema}].[Quantity] Q INNER JOIN [{_primaryModelVersionColumnCatalog.Schema}].Data D on Q.PK = D.PK");
                AppendNewLine(Indentation.Same);

                _stringBuilder.Append(joinClause);

                AppendNewLine(Indentation.Same);
                AppendNewLine(Indentation.Same);
            }

            ExitComment();
            return query;
        }

        /// <summary>
        /// Combines the query's base WHERE text, or its editable-properties variant, with the
        /// category-system filter and any prefixed extra filters. For example, base "X", system
        /// filter "S" and extras "E" give "X AND S AND E", and an empty base gives "S AND E". Only
        /// the added part goes through ConditionWhereClauseForCalculatedFields; the base clause is
        /// kept as it is.
        /// </summary>
        static public string GetWhereClauseForEdit(EditQuery query, IModelVersionColumnCatalog columnCatalog, bool forEditableProperties = false)
        {
            var editWhereClause = forEditableProperties ? query.WhereClauseForEditableProperties : query.WhereClause;

            var clauseGenerator = query.GetWhereClauseGenerator(columnCatalog);
            var extraFilters = clauseGenerator.WhereClauseWithPrefixExcludeInstanceSet;
            var systemFilter = CategorySystemsEditFilter;
            var addedClause = !string.IsNullOrWhiteSpace(extraFilters)
                ? string.Join(" AND ", systemFilter, extraFilters)
                : systemFilter;

            if (!string.IsNullOrWhiteSpace(addedClause)) {
                addedClause = ConditionWhereClauseForCalculatedFields(addedClause, columnCatalog);

                editWhereClause += !string.IsNullOrWhiteSpace(editWhereClause) ? " AND " + addedClause : addedClause;
            }

            return editWhereClause;
        }

        /// <summary>
        /// Replaces each exact occurrence of Q.[&lt;TotalCostPropertyName&gt;] with the
        /// parenthesised expression from TotalCostCaseForInstances, so the filter tests that
        /// expression. References written with another alias or without brackets are left
        /// unchanged. Null or blank input is returned as it is.
        /// </summary>
        static public string ConditionWhereClauseForCalculatedFields(string whereClause, IModelVersionColumnCatalog columnCatalog) {
            if (!string.IsNullOrWhiteSpace(whereClause)) {
                var totalCostPropertyName = $"Q.[{Constants.TotalCostPropertyName}]";

                if (whereClause.Contains(totalCostPropertyName)) {
                    return whereClause.Replace(totalCostPropertyName, $"({TotalCostCaseForInstances(columnCatalog)})");
                }
            }
            return whereClause;
        }

        protected virtual Query VisitContainedObjects(EditQuery query, IModelVersionColumnCatalog columnCatalog) {
            EnterComment();

            _stringBuilder.AppendLine(@"
                DECLARE @updates table(
                VersionId int
                ,Id bigint
                ,TypeId bigint
                ,CategoryId int");

            if (columnCatalog.DataMetadata.ContainsKey("SourceDocumentId")) {
                _stringBuilder.AppendLine(",SourceDocumentId bigint");
            }
            _stringBuilder.AppendLine(");").AppendLine();

            _stringBuilder.AppendLine("insert into @updates");
            AppendNewLine(Indentation.Inner);
            _stringBuilder.Append(GetContainedObjectsSourceIdClause(query, columnCatalog));
            AppendNewLine(Indentation.Outer);

            ExitComment();
            return query;
        }

        /// <summary>
        /// Selects the version id, source id, type id and category of each matching Data row, plus
        /// its source document where the catalog has that column. The rows come from Data joined to
        /// Quantity, the instance set, Category and assembly codes. When temp tables are in use and
        /// the query is not a Details query, the result goes into #ids followed by the model
        /// version id.
        /// </summary>
        public static string GetContainedObjectsSourceIdClause(Query query, IModelVersionColumnCatalog columnCatalog, bool instanceOnly = false) {
            var stringBuilder = new StringBuilder();
            
            stringBuilder.AppendFormat("SELECT {0} as VersionId, D.SourceId as Id, D.TypeId as TypeId, D.CategoryId",
                columnCatalog.ModelVersionId).AppendLine();

            if (columnCatalog.DataMetadata.ContainsKey("SourceDocumentId")) {
                stringBuilder.AppendLine(",d.SourceDocumentId");
            }

            if (query.UseTempTables && query.QueryType != QueryType.Details) {
                stringBuilder.Append($"INTO #ids{columnCatalog.ModelVersionId}");
            }
            
            stringBuilder.AppendLine();
            stringBuilder.AppendFormat("FROM [{0}].[Data] as D", columnCatalog.Schema).AppendLine();
            stringBuilder.AppendFormat("INNER JOIN [{0}].[Quantity] as Q on D.PK = Q.PK", columnCatalog.Schema);
            stringBuilder.AppendLine(GetInstancesSetJoinSql(query, columnCatalog, "sel", "D")).AppendLine();
            stringBuilder.AppendLine("INNER JOIN dbo.Category as C ON D.CategoryId = C.Id");
            stringBuilder.Append(GetAssembleCodeJoin(query, columnCatalog, "D."));

            // Argument {1} is placed before {0}, so instanceOnly puts the instance test first:
            // clause "X" gives "WHERE  D.IsType = 0 AND X". Edit queries use
            // GetWhereClauseForEdit, and every other query uses the table-specific clause for
            // alias D.
            stringBuilder.AppendFormat("WHERE {1}{0}", query is EditQuery ? GetWhereClauseForEdit(query as EditQuery, columnCatalog) : GetSpecificTablesWhereClause(query, columnCatalog, "D"),
                    instanceOnly ? " D.IsType = 0 AND " : string.Empty)
                .AppendLine();

            return stringBuilder.ToString();
        }
        /// <summary>
        /// Lists the distinct category names of instance rows that match the query's filter. The
        /// filter text is rewritten in order: "[CategoryName]" first, so it becomes C.Name and not
        /// [C.Name], then bare CategoryName, then "[Name]" becomes D.[Name]. The C.Name produced
        /// earlier holds no "[Name]", so the last step does not touch it.
        /// </summary>
        protected virtual Query VisitDistinctCategories(Query query) {
            EnterComment();

            _stringBuilder.Append("SELECT Distinct C.Name as CategoryName");
            AppendNewLine(Indentation.Same);
            _stringBuilder.AppendFormat("FROM [{0}].[Data] as D", _primaryModelVersionColumnCatalog.Schema);
            AppendNewLine(Indentation.Same);
            _stringBuilder.AppendFormat("INNER JOIN {0}.[Quantity] as Q on D.SourceId = Q.SourceId", _primaryModelVersionColumnCatalog.Schema);
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("INNER JOIN dbo.Category as C ON D.CategoryId = C.Id");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("WHERE D.IsType = 0 AND ");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append(GetWhereClause(query, _primaryModelVersionColumnCatalog, false)
                .Replace("[CategoryName]", "C.Name")
                .Replace("CategoryName", "C.Name")
                .Replace("[Name]", "D.[Name]"));

            ExitComment();
            return query;
        }

        /// <summary>
        /// Emits one SplitCount. The inner part counts filtered instances per TypeId within each
        /// category and grouping combination, and EXCEPT removes each (TypeId, count) pair that
        /// equals the type's unfiltered count per category. Type 7 with 5 instances split 3 and 2
        /// across two groups leaves (7,3) and (7,2), so SplitCount is 2. All 5 in one group gives
        /// (7,5), which EXCEPT removes, so SplitCount is 0.
        /// </summary>
        protected virtual Query VisitSplitTypeCheck(Query query) {
            EnterComment();

            _stringBuilder.Append("SELECT Count(*) as SplitCount FROM");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("(");
            AppendNewLine(Indentation.Inner);
            _stringBuilder.Append("SELECT TypeId, Count(*) as InstanceCount FROM");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("(");
            AppendNewLine(Indentation.Inner);
            _stringBuilder.Append("SELECT D.TypeId, C.Name as CategoryName");
            AppendNewLine(Indentation.Same);

            // Grouping columns other than CategoryName are selected from D. The exceptions are the
            // assembly-code level columns and the custom assembly-code columns, whose D. prefix is
            // removed so they resolve through the assembly-code join.
            var additionalColumns = query.GroupSpecification == null ? string.Empty : string.Join(",", query.GroupSpecification.GroupByFieldsAndValues.Where(x => x.Item1 != "CategoryName").Select(x => $"D.[{x.Item1}]"));
            if (!string.IsNullOrWhiteSpace(additionalColumns)) {
                additionalColumns = additionalColumns.Replace("D.[AssemblyCodeLevel", "[AssemblyCodeLevel");
                additionalColumns = _primaryModelVersionColumnCatalog.AssemblyCodeCustomColumns.Aggregate(additionalColumns,
                    (current, column) => current.Replace("D.[" + column.Name, "[" + column.Name));

                _stringBuilder.AppendFormat(", {0}", additionalColumns);
                AppendNewLine(Indentation.Same);
            }

            _stringBuilder.AppendFormat("FROM [{0}].[Data] as D", _primaryModelVersionColumnCatalog.Schema);
            AppendNewLine(Indentation.Same);
            _stringBuilder.AppendFormat("INNER JOIN {0}.[Quantity] as Q on D.SourceId = Q.SourceId", _primaryModelVersionColumnCatalog.Schema);
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("INNER JOIN dbo.Category as C ON D.CategoryId = C.Id");
            AppendNewLine(Indentation.Same);
            VisitAssemblyCodeJoin(query, "D.");
            _stringBuilder.Append("WHERE D.IsType = 0");
            AppendNewLine(Indentation.Same);

            var whereClause = GetSpecificTablesWhereClause(query, _primaryModelVersionColumnCatalog, "D");
            if (!string.IsNullOrWhiteSpace(whereClause)) {
                // The same assembly-code columns in the filter are moved from alias D to alias AC
                // before the total-cost expression is substituted.
                whereClause = whereClause.Replace("D.[AssemblyCodeLevel", "AC.[AssemblyCodeLevel");
                whereClause = _primaryModelVersionColumnCatalog.AssemblyCodeCustomColumns.Aggregate(whereClause,
                    (current, column) => current.Replace("D.[" + column.Name, "AC.[" + column.Name));

                whereClause = ConditionWhereClauseForCalculatedFields(whereClause, _primaryModelVersionColumnCatalog);
                
                _stringBuilder.AppendFormat("AND {0}", whereClause);
                AppendNewLine(Indentation.Same);
            }

            VisitGhostFilters(_primaryModelVersionColumnCatalog, query.TurnOffCurtainWallGhostFilter, false, true, false);
            AppendNewLine(Indentation.Outer);

            _stringBuilder.Append(") as DenormalizedInstances");
            AppendNewLine(Indentation.Same);

            // Makes CategoryName appear in the GROUP BY exactly once. A grouping that already
            // contains it is used as is, otherwise CategoryName is put in front, and with no
            // grouping clause CategoryName alone is used.
            var allGroupByClauses = query.GroupSpecification != null && !string.IsNullOrEmpty(query.GroupSpecification.GroupByClause) ? query.GroupSpecification.GroupByFieldsAndValues.Any(x => x.Item1 == "CategoryName") ? query.GroupSpecification.GroupByClause : "CategoryName, " + query.GroupSpecification.GroupByClause : "CategoryName ";
            _stringBuilder.AppendFormat("GROUP BY TypeId,  {0}", allGroupByClauses);
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("EXCEPT");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("SELECT D.TypeId, Count(*) as InstanceCount");
            AppendNewLine(Indentation.Same);
            _stringBuilder.AppendFormat("FROM [{0}].[Data] as D", _primaryModelVersionColumnCatalog.Schema);
            AppendNewLine(Indentation.Same);
            _stringBuilder.AppendFormat("INNER JOIN [{0}].Quantity as Q ON D.SourceId = Q.SourceId", _primaryModelVersionColumnCatalog.Schema);
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("INNER JOIN dbo.Category as C ON D.CategoryId = C.Id");
            AppendNewLine(Indentation.Same);
            VisitAssemblyCodeJoin(query, "D.");
            // The reference side applies only the category-system filter and the ghost filters,
            // not the query's own filter, so its counts are the full totals per type and category.
            _stringBuilder.AppendFormat("WHERE D.IsType = 0 {0}", !string.IsNullOrWhiteSpace(CategorySystemsFilter) ? "AND " + CategorySystemsFilter.Replace("CategoryName", "C.Name") : string.Empty);
            VisitGhostFilters(_primaryModelVersionColumnCatalog, query.TurnOffCurtainWallGhostFilter, false, true, false);
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("GROUP BY D.TypeId, D.CategoryId");
            AppendNewLine(Indentation.Outer);
            _stringBuilder.Append(") as TC");

            ExitComment();
            return query;
        }

        protected virtual Query VisitItem(Query query) {
            EnterComment();
            
            // Groups rows per AssembleTypeId. Count is the number of detail rows in the group, and
            // the largest SourceId stands in as one representative instance.
            _stringBuilder.AppendFormat("SELECT D.{0}, Count(*) as Count, Max(D.SourceId) as InstanceId, ", Constants.AssembleTypeIdPropertyName);
            AppendNewLine(Indentation.Same);

            if (_primaryModelVersionColumnCatalog.DataMetadata.ContainsKey("SourceDocumentId")) {
                // NULL is compared as 0. When every row agrees, the shared value is returned,
                // which is NULL if all rows are NULL; otherwise int.MinValue (-2147483648) marks
                // mixed documents.
                _stringBuilder.AppendFormat(
                    "CASE WHEN Max(ISNULL(D.[SourceDocumentId],0)) = Min(ISNULL(D.[SourceDocumentId],0)) THEN Max(D.[SourceDocumentId]) ELSE {0} END as [SourceDocumentId],", int.MinValue);
                AppendNewLine(Indentation.Same);
            }

            if (query.ContainsExtraColumns("ColorOverrides", true)) {
                // Colour overrides collapse the same way, with NULL compared as '000,000,000' and
                // any disagreement reported as the MultipleValues marker.
                _stringBuilder.AppendFormat("[ColorOverrides] = CASE WHEN MAX(ISNULL(ColorOverrides, '000,000,000')) = MIN(ISNULL(ColorOverrides, '000,000,000')) THEN max(ColorOverrides) ELSE '{0}' END,",
                    UnitDataConstants.MultipleValues);
                AppendNewLine(Indentation.Same);
            }

            // The order of these calls fixes the SELECT column order. The unit-cost expression
            // ends with its own comma, and the takeoff quantity expression begins with one.
            VisitUnitCostAggregated(query);
            VisitTotalCostAggregated(query);
            VisitAggregatedQuantityColumns(query, _primaryModelVersionColumnCatalog, null);
            AppendNewLine(Indentation.Same);
            VisitItemsAdditionalColumns(query, _primaryModelVersionColumnCatalog, true, true);
            AppendNewLine(Indentation.Same);
            VisitTakeoffQuantity(query);
            AppendNewLine(Indentation.Same);

            _stringBuilder.Append("FROM");
            AppendNewLine(Indentation.Inner);
            // All the columns above are aggregated over the rows of the details subquery that
            // VisitDetailsSubquery emits here.
            VisitDetailsSubquery(query, _primaryModelVersionColumnCatalog);
            AppendNewLine(Indentation.Outer);

            ExitComment();
            return query;
        }

        protected virtual Query VisitTakeoffQuantity(Query query, string prefix = null, bool withLeadingComma = true, string alias = "D.") {
            EnterComment();

            _stringBuilder.AppendLine(GetTakeoffQuantity(prefix, withLeadingComma, alias));
            AppendNewLine(Indentation.Same);

            ExitComment();
            return query;
        }

        private static string GetTakeoffQuantity(string prefix = null, bool withLeadingComma = true, string alias = "D.") {
            // With the defaults this returns ",TakeoffQuantity = CASE ...". NULL is compared as an
            // empty string; rows that agree yield their MAX value and rows that differ yield the
            // MultipleValues marker. A prefix is written directly before TakeoffQuantity in the
            // output column name.
            return $"{(withLeadingComma ? "," : string.Empty)}{prefix ?? string.Empty}TakeoffQuantity = CASE WHEN Max(ISNULL({alias}TakeoffQuantity,'')) = MIN(ISNULL({alias}TakeoffQuantity,'')) THEN MAX({alias}TakeoffQuantity) ELSE '{UnitDataConstants.MultipleValues}' END";
        }

        protected virtual Query VisitUnitCostAggregated(Query query, bool endingComma = true, string alias = "D.") {
            EnterComment();

            _stringBuilder.Append(GetUnitCostAggregated(endingComma, alias));
            AppendNewLine(Indentation.Same);

            ExitComment();
            return query;
        }

        private static string GetUnitCostAggregated(bool endingComma = true, string alias = "D.") {
            // NULL is compared as -1. All NULL gives NULL and all 5 gives 5, while 5 mixed with
            // NULL (-1 against 5) gives int.MinValue, the marker for differing unit costs.
            return $"CASE WHEN Max(ISNULL({alias}[UnitCost],-1)) = Min(ISNULL({alias}[UnitCost],-1)) THEN Max({alias}[UnitCost]) ELSE {int.MinValue} END as [UnitCost]{(endingComma ? "," : "")}";
        }

        protected virtual Query VisitTotalCostAggregated(Query query) {
            // The shorter overloads fill in defaults: no prefix, then table alias "D".
            return VisitTotalCostAggregated(query, string.Empty);
        }
        protected virtual Query VisitTotalCostAggregated(Query query, string prefix) {
            return VisitTotalCostAggregated(query, prefix, "D");
        }
        protected virtual Query VisitTotalCostAggregated(Query query, string prefix, string tableAlias) {
            EnterComment();

            _stringBuilder.Append(GetTotalCostAggregated(prefix, tableAlias));
            AppendNewLine(Indentation.Same);

            ExitComment();
            return query;
        }
    }
}
