/*
 * Builds the SQL text that selects one model version's instance rows with their category, type,
 * quantity and cost columns, appending it to the visitor's shared string builder.
 * VisitDenormalizedInstances calls VisitDenormalizedObjects for the inner SELECT over Data,
 * Quantity and Category. It then adds an instance-only filter and the ghost filters, and can wrap
 * the result as a subquery aliased D with outer type and quantity joins. Ghost filters are
 * assembled in a scratch builder and copied out only when at least one applies. The CASE helpers
 * map each row's TakeoffQuantity name to a quantity column, a unit-converted cost or a placeholder
 * value. Output is bracketed by paired EnterComment/ExitComment calls, and indentation depth is
 * shared through _depth.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using Assemble.Domain;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Schema;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using Newtonsoft.Json;
using Assemble.Common.Extensions;

namespace Assemble.Data.Readers
{
    public partial class SqlQueryVisitor
    {
        #region Protected Functions

        /// <summary>
        /// The WHERE at the next steps attaches to the SELECT that VisitDenormalizedObjects ends
        /// with its FROM and JOIN clauses. Ghost filters are emitted with a leading AND so they
        /// chain after "D.IsType = 0". With asSubquery the whole select is parenthesised and
        /// aliased D, so the later joins read D's output columns rather than the base table.
        /// </summary>
        protected virtual Query VisitDenormalizedInstances(
            Query query,
            IModelVersionColumnCatalog columnCatalog,
            bool withOuterJoins = true,
            bool asSubquery = true,
            bool includeUniqueType = false
        )
        {
            EnterComment();

            if (asSubquery)
            {
                _stringBuilder.Append("(");
                AppendNewLine(Indentation.Inner);
            }

            VisitDenormalizedObjects(query, columnCatalog, includeUniqueType);

            // IsType = 0 keeps instance rows only; type rows (IsType = 1) are brought back
            // separately through the TD join below.
            _stringBuilder.Append("WHERE D.IsType = 0");

            VisitGhostFilters(columnCatalog, query.TurnOffCurtainWallGhostFilter);

            if (asSubquery)
            {
                AppendNewLine(Indentation.Outer);
                _stringBuilder.Append(") as D");
            }

            AppendNewLine(Indentation.Same);

            // The TD join links each instance to its type row in the same category by comparing
            // D's assemble type id column with the provider's id expression for TD. T then joins
            // TD's quantity row by PK. Both are skipped when quantities are excluded or the caller
            // turns outer joins off.
            if (!query.ExcludeQuantities && withOuterJoins)
            {
                _stringBuilder.
                    AppendFormat(
                        "LEFT OUTER JOIN [{0}].[Data] as TD on D.{2} = {1} AND TD.IsType = 1 AND TD.CategoryId = D.CategoryId",
                        columnCatalog.Schema,
                        columnCatalog.UniqueIdProvider.Id("TD", 0),
                        Constants.AssembleTypeIdPropertyName);
                AppendNewLine(Indentation.Same);
                _stringBuilder.
                    Append($"LEFT OUTER JOIN [{columnCatalog.Schema}].[Quantity] as T on TD.PK = T.PK");
            }

            // Only in subquery mode are the assembly code and color override joins repeated at the
            // outer level, with "D." now naming the subquery alias; the inner select already made
            // its own joins.
            if (asSubquery)
            {
                VisitAssemblyCodeJoin(query, "D.");
                VisitColorOverridesJoin(query, columnCatalog, "IC.");
            }

            ExitComment();

            return query;
        }

        /// <summary>
        /// Forwards the visitor's own builder and depth to the static overload.
        /// </summary>
        private void VisitGhostFilters(
            IModelVersionColumnCatalog columnCatalog,
            bool turnOffCurtainWallGhostFilter,
            bool aliased = false,
            bool includeLeadingAnd = true,
            bool includeWhere = false
        )
        {
            VisitGhostFilters(columnCatalog, _stringBuilder, ref _depth, turnOffCurtainWallGhostFilter, aliased, includeLeadingAnd, includeWhere);
        }

        /// <summary>
        /// Filters are built in a scratch builder so that nothing, not even a WHERE, reaches
        /// stringBuilder unless at least one filter applies. aliased switches column references
        /// from C./D./Q. prefixes to bare names such as CategoryName, for use over an outer select
        /// that exposes them.
        /// </summary>
        private static void VisitGhostFilters(
            IModelVersionColumnCatalog columnCatalog,
            System.Text.StringBuilder stringBuilder,
            ref int depth,
            bool turnOffCurtainWallGhostFilter,
            bool aliased = false,
            bool includeAnd = true,
            bool includeWhere = false
        )
        {

            var sb = new System.Text.StringBuilder();
            EnterComment(sb);

            bool filterAdded = false;

            // The curtain wall check runs only when the query has not turned it off;
            // ApplyGhostFilter reports whether any of its check columns exist in the catalog.
            if (!turnOffCurtainWallGhostFilter && ApplyGhostFilter(columnCatalog, CurtainWallGhostChecks, CurtainWallsGhostsFilter, sb, ref depth, aliased))
            {
                filterAdded = true;
            }

            if (ApplyGhostFilter(columnCatalog, StructuralTrussesGhostChecks, StructuralTrussesGhostsFilter, sb, ref depth, aliased))
            {
                filterAdded = true;
            }

            // Excludes curtain panels hosted on stacked walls, only when the data has a
            // HostCategoryName column. ISNULL turns a null host into 'NULL', so the inner test is
            // false and NOT keeps the row; without it the unknown result would drop the row.
            if (columnCatalog.DataMetadata.ContainsKey("HostCategoryName"))
            {
                var name = aliased ? "CategoryName" : "C.Name";
                var dAlias = aliased ? string.Empty : "D.";
                sb.AppendFormat("AND NOT ({0} = 'Curtain Panels' AND ISNULL({1}HostCategoryName, 'NULL') = 'Stacked Walls')", name, dAlias);
                filterAdded = true;
            }

            if (filterAdded)
            {
                if (includeWhere)
                {
                    stringBuilder.AppendLine("WHERE");
                }

                // With includeAnd false, everything up to and including the first "AND" is cut off
                // so the clause can follow WHERE directly, e.g. "\nAND (x)\n" becomes " (x)\n".
                if (includeAnd)
                {
                    stringBuilder.Append(sb);
                }
                else
                {
                    var fullText = sb.ToString();
                    stringBuilder.Append(fullText.Substring(fullText.IndexOf("AND") + "AND".Length));
                }

                ExitComment(stringBuilder);
            }
        }

        /// <summary>
        /// Keeps only the check names present in the original catalog's quantity metadata. If none
        /// remain, nothing but the comment markers is written and false is returned, so the caller
        /// adds no WHERE.
        /// </summary>
        private static bool ApplyGhostFilter(
            IModelVersionColumnCatalog columnCatalog,
            IEnumerable<string> fieldChecks,
            string filterFormat,
            System.Text.StringBuilder sb,
            ref int depth,
            bool aliased
        )
        {
            EnterComment(sb);

            var filterAdded = false;

            var fields = fieldChecks.Where(check => columnCatalog.Original.QuantityMetadata.ContainsKey(check)).ToList();

            if (fields.Any())
            {
                var filter = GetGhostFilter(filterFormat, aliased, fields);
                AppendNewLine(Indentation.Same, sb, ref depth);
                sb.AppendFormat("AND ({0})", filter);
                AppendNewLine(Indentation.Same, sb, ref depth);
                filterAdded = true;
            }

            ExitComment(sb);

            return filterAdded;
        }

        /// <summary>
        /// Same filter as the private overload, but it uses plain AppendLine instead of depth-aware
        /// newlines and returns no flag.
        /// </summary>
        public static void ApplyGhostFilter(
            System.Text.StringBuilder stringBuilder,
            IModelVersionColumnCatalog columnCatalog,
            IEnumerable<string> fieldChecks,
            string filterFormat,
            bool aliased)
        {
            EnterComment(stringBuilder);

            var fields = fieldChecks.Where(check => columnCatalog.Original.QuantityMetadata.ContainsKey(check)).ToList();

            if (fields.Any())
            {
                var filter = GetGhostFilter(filterFormat, aliased, fields);
                stringBuilder.AppendLine();
                stringBuilder.AppendFormat("AND ({0})", filter);
                stringBuilder.AppendLine();
            }

            ExitComment(stringBuilder);
        }

        /// <summary>
        /// Supplies three format arguments: the category name expression, the data alias prefix and
        /// a conjunction of zero tests. Example: checks A and B, not aliased, give "ISNULL(Q.[A],0)
        /// = 0 AND ISNULL(Q.[B],0) = 0" as the third argument.
        /// </summary>
        private static string GetGhostFilter(string filterFormat, bool aliased, List<string> checks)
        {

            var filter = string.Format(filterFormat,
                aliased
                    ? "CategoryName"
                    : "C.Name",
                aliased
                    ? string.Empty
                    : "D.",
                string.Join(" AND ", checks.Select(
                    x => string.Format("ISNULL({0}[{1}],0) = 0", aliased ? string.Empty : "Q.", x))));
            return filter;
        }

        /// <summary>
        /// Select items end in a trailing comma because more always follow. The quantity branch
        /// ends with the total cost item and no comma, and the no-quantity branch ends with
        /// CategoryName. Inherited columns therefore carry a leading comma, so this order must be
        /// kept.
        /// </summary>
        protected virtual Query VisitDenormalizedObjects(
            Query query,
            IModelVersionColumnCatalog columnCatalog,
            bool includeUniqueTypeId = false)
        {
            EnterComment();
            AppendNewLine(Indentation.Inner);

            _stringBuilder.Append("SELECT");
            AppendNewLine(Indentation.Same);
            _stringBuilder.AppendFormat("{0} as [ModelVersionId],", columnCatalog.ModelVersionId);
            // The data source text goes in as a string literal, so single quotes are doubled.
            _stringBuilder.AppendFormat("'{0}' as [ModelVersionDataSource],", columnCatalog.Datasource.ToString().Replace("'", "''"));
            _stringBuilder.Append("D.PK, CASE WHEN D.TypeId is NULL THEN 1 ELSE 0 END as TypeIsNull,");
            AppendNewLine(Indentation.Same);
            _stringBuilder.AppendFormat("N'{0}' as [{1}],", columnCatalog.ModelName.EscapeApostropheForSql(), Constants.AssembleModelNameProperty);
            AppendNewLine(Indentation.Same);
            // UniqueTypeId reads from the T join, which is added below under the same
            // includeUniqueTypeId flag. It is emitted only when Data has a UniqueId column.
            if (includeUniqueTypeId && columnCatalog.DataMetadata.ContainsKey("UniqueId"))
            {
                _stringBuilder.Append("T.UniqueId as UniqueTypeId,");
                AppendNewLine(Indentation.Same);
            }
            _stringBuilder.AppendFormat("{0} as {1},", columnCatalog.UniqueIdProvider.Id("D", columnCatalog.ModelVersionId), Constants.AssembleIdPropertyName);
            AppendNewLine(Indentation.Same);
            // Untyped instances get the negated category id as TypeId, so all untyped rows of
            // category 12 share TypeId -12.
            _stringBuilder.Append("CASE WHEN D.TypeId is NULL THEN -C.Id ELSE D.TypeId END as TypeId,");
            AppendNewLine(Indentation.Same);
            // Same fallback for the assemble type id, cast to the provider's SQL type. The null
            // test uses the query provider's TypeKey, while the value comes from the catalog
            // provider's TypeId expression.
            _stringBuilder.AppendFormat("CASE WHEN D.{3} is NULL THEN CAST(-C.Id as {0}) ELSE {1} END as {2},", columnCatalog.UniqueIdProvider.SqlType, columnCatalog.UniqueIdProvider.TypeId("D"), Constants.AssembleTypeIdPropertyName, query.UniqueIdProvider.TypeKey);
            AppendNewLine(Indentation.Same);
            VisitAssemblyCodeSelect(query, columnCatalog, "D.", true);
            VisitDataTreeCodeSelect(query, columnCatalog, "D.", true);
            AddFakeColumnsForMissingGroupByProperties(query, columnCatalog);

            // Builds an "R,G,B" string from the IC row joined by VisitColorOverridesJoin. The
            // field is recorded in AlreadyAddedFields so it is not selected a second time.
            if (columnCatalog.HasInstanceColors && query.ContainsExtraColumns("ColorOverrides", true))
            {
                _stringBuilder.Append("[ColorOverrides] = cast(IC.Red as varchar(3)) +','+ cast(IC.Green as varchar(3)) +','+ cast(IC.Blue as varchar(3)),");
                query.AlreadyAddedFields.Add("ColorOverrides");
                AppendNewLine(Indentation.Same);
            }

            if (!query.ExcludeQuantities)
            {
                // These query types select only scoped quantities; every other type selects all
                // quantity columns.
                if (query.QueryType == QueryType.QueryInstancesWithTotalCosts || query.QueryType == QueryType.QueryInstancesWithTotalCostsForTab || query.QueryType == QueryType.ComparisonQuantityAndQuantityTotalCost || query.QueryType == QueryType.QueryInstancesWithScopedQuantities || query.QueryType == QueryType.QueryElementsForChildComparison || query.QueryType == QueryType.QueryElementsForComparison)
                {
                    _stringBuilder.AppendFormat("{0}, C.Name as CategoryName,", GetInstancesSelectWithScopedQuantities(query, columnCatalog, "D", "Q"));
                }
                else
                {
                    _stringBuilder.AppendFormat("{0}, C.Name as CategoryName,", GetInstancesSelectWithAllQuantities(query, columnCatalog, "D", "Q"));
                }
                AppendNewLine(Indentation.Same);
                // Comparison and information queries get one total cost column per quantity, in
                // place of the single TakeoffQuantityValue CASE.
                if (query.QueryType == QueryType.ComparedQueryInstancesWithTotalCosts || query.QueryType == QueryType.ComparedQueryInstancesWithTotalCostsForTab || query.QueryType == QueryType.ComparedQueryInstancesWithPercentageDifference || query.QueryType == QueryType.QueryInstanceInformation)
                {
                    VisitAllTotalCosts(query, columnCatalog);
                }
                else
                {
                    VisitTakeoffQuantityValueCaseForInstances(query, columnCatalog, _secondaryModelVersionColumnCatalog);
                }
                _stringBuilder.Append(", ");
                VisitTotalCostCaseForInstances(query, columnCatalog);
            }
            else
            {
                _stringBuilder.AppendFormat("{0}, C.Name as CategoryName", GetInstancesSelectWithoutQuantities(query, columnCatalog, "D", "Q"));
                AppendNewLine(Indentation.Same);
            }

            // Inherited type-scoped columns are read from the scc join added by
            // VisitSourceColumnCatalogCteJoin and renamed with the type-scoped indicator suffix.
            var includeSourceColumnCatalogJoin = columnCatalog.UseSourceColumnCatalog(query);
            if (includeSourceColumnCatalogJoin)
            {
                var possibleInheritedColumns = columnCatalog.PossibleInheritedColumns(query.AdditionalColumns);
                foreach (var column in possibleInheritedColumns)
                {
                    _stringBuilder.AppendFormat(",scc.[{0}] as [{0}{1}]", column, UnitDataConstants.TypeScopedColumnIndicator);
                    AppendNewLine(Indentation.Same);
                }
            }

            //FROM
            _stringBuilder.AppendFormat("FROM [{0}].[Data] as D", columnCatalog.Schema);
            AppendNewLine(Indentation.Same);

            // Comparison queries skip the instance selection join, so they are not narrowed to a
            // selected set.
            if (!query.IsComparison)
            {
                VisitInstanceSetJoin(query, columnCatalog, "sel", "D");
            }
            AppendNewLine(Indentation.Same);

            // T is the type row for the instance. TQ, its quantity row, is joined only when the
            // source column catalog is not used.
            if (includeUniqueTypeId)
            {
                _stringBuilder.AppendFormat("LEFT OUTER JOIN [{0}].[Data] as T on T.IsType = 1 AND T.{1} = D.{2} and T.CategoryId = D.CategoryId", columnCatalog.Schema, columnCatalog.UniqueIdProvider.DataKey, columnCatalog.UniqueIdProvider.TypeKey);
                AppendNewLine(Indentation.Same);
                if (!columnCatalog.UseSourceColumnCatalog(query))
                {
                    _stringBuilder.AppendFormat("LEFT OUTER JOIN [{0}].[Quantity] as TQ on TQ.PK = T.PK", columnCatalog.Schema);
                    AppendNewLine(Indentation.Same);
                }
            }

            // These are inner joins, so instances lacking a Quantity row or a known Category drop
            // out of the result.
            _stringBuilder.AppendFormat("INNER JOIN [{0}].[Quantity] as Q on D.PK = Q.PK", columnCatalog.Schema);
            AppendNewLine(Indentation.Same);

            _stringBuilder.Append("INNER JOIN dbo.Category as C ON D.CategoryId = C.Id");
            AppendNewLine(Indentation.Same);

            VisitAssemblyCodeJoin(query, "D.");
            VisitDataTreeCodeJoin(query, columnCatalog, "D.");
            VisitSourceColumnCatalogCteJoin(query, columnCatalog, "scc", "D");
            VisitColorOverridesJoin(query, columnCatalog, "IC.");
            ExitComment();
            return query;
        }

        /// <summary>
        /// Any GROUP BY column this select does not otherwise produce gets the constant 'Not
        /// Applicable', with "]" escaped to "]]" inside the brackets. Names are compared after
        /// lower-casing the group column, while base column names are added without lower-casing,
        /// so only lower-case base names match.
        /// </summary>
        private void AddFakeColumnsForMissingGroupByProperties(Query query, IModelVersionColumnCatalog columnCatalog)
        {
            //Add fake columns for missing columns in Group By so that we don't get errors in Group By Takeoffs
            var columnNames = GetBaseColumns(query).ToList();
            columnNames.AddRange(columnCatalog.GetStringColumnMetadata().Keys.Select(k => k.ToLowerInvariant()));
            columnNames.AddRange(GetAssemblyCodeLevelColumns(query).Select(columnName => columnName.ToLowerInvariant()));
            columnNames.AddRange(columnCatalog.DataTreeLevelDictionary.Select(dt => dt.Key.ToLowerInvariant()));
            if (columnCatalog.AssemblyCodeCustomColumns != null)
            {
                columnNames.AddRange(columnCatalog.AssemblyCodeCustomColumns.Select(col =>col.Name.ToLowerInvariant()));
            }
            foreach (var groupColumn in query.GroupSpecification.SelectList)
            {
                if (!columnNames.Contains(groupColumn.ToLowerInvariant()))
                {
                    _stringBuilder.Append($"'Not Applicable' as [{groupColumn.Replace("]", "]]")}], ");
                    AppendNewLine(Indentation.Same);
                }
            }

            columnNames.Sort();
        }

        protected virtual Query VisitTotalCostCaseForInstances(Query query, IModelVersionColumnCatalog columnCatalog)
        {
            EnterComment();
            _stringBuilder.AppendFormat("[{0}] = {1}", Constants.TotalCostPropertyName, TotalCostCaseForInstances(columnCatalog));
            ExitComment();
            return query;
        }

        /// <summary>
        /// Count rows cost UnitCost. Other quantities cost their value times UnitCost, wrapped in a
        /// unit conversion when the unit ids differ; a null unit on both sides counts as equal.
        /// Example: Area under alias Q gives "WHEN D.TakeoffQuantity = 'Area' THEN
        /// Q.[Area]*Q.UnitCost". Unlisted names give NULL.
        /// </summary>
        protected static string TotalCostCaseForInstances(IModelVersionColumnCatalog columnCatalog)
        {
            var costSb = new System.Text.StringBuilder("CASE WHEN D.TakeoffQuantity = 'Count' THEN Q.UnitCost");
            costSb.AppendLine();
            foreach (var quantity in columnCatalog.UtilizedTakeoffQuantityMetadata.Where(x => x.Key.ToLowerInvariant() != "count"))
            {
                if (quantity.Value.Unit?.Id != quantity.Value.SourceUnit?.Id)
                {
                    costSb.AppendFormat("WHEN D.TakeoffQuantity = '{0}' THEN {1}*Q.UnitCost", quantity.Key.EscapeApostropheForSql(), Unit.ConstructConversionExpression(quantity.Value.SourceUnit, quantity.Value.Unit, $"{quantity.Value.TableAlias}.[{quantity.Key}]"));
                }
                else
                {
                    costSb.AppendFormat("WHEN D.TakeoffQuantity = '{0}' THEN {1}.[{2}]*Q.UnitCost", quantity.Key.EscapeApostropheForSql(), quantity.Value.TableAlias, quantity.Key);
                }
                costSb.AppendLine();
            }
            costSb.Append("ELSE NULL END");
            costSb.AppendLine();
            return costSb.ToString();
        }

        protected virtual Query VisitTakeoffQuantityValueCaseForInstances(Query query, IModelVersionColumnCatalog primaryColumnCatalog, IModelVersionColumnCatalog secondaryColumnCatalog = null)
        {
            EnterComment();
            VisitTakeoffQuantityValueCaseForInstances(primaryColumnCatalog, secondaryColumnCatalog, ref _depth, _stringBuilder);
            ExitComment();
            return query;
        }

        /// <summary>
        /// Count maps to 1 and each primary quantity to its column. Secondary-only quantities map
        /// to 0 so the CASE has a branch for every name used on either side of a comparison. The
        /// count test ignores case.
        /// </summary>
        public static void VisitTakeoffQuantityValueCaseForInstances(
            IModelVersionColumnCatalog primaryColumnCatalog,
            IModelVersionColumnCatalog secondaryColumnCatalog,
            ref int depth,
            System.Text.StringBuilder stringBuilder = null)
        {
            var sb = stringBuilder ?? new System.Text.StringBuilder();
            EnterComment(sb);

            sb.Append("TakeoffQuantityValue = CASE WHEN D.TakeoffQuantity = 'Count' THEN 1");
            AppendNewLine(Indentation.Same, sb, ref depth);
            foreach (var quantity in primaryColumnCatalog.UtilizedTakeoffQuantityMetadata.Where(x => x.Key.ToLowerInvariant() != "count"))
            {
                sb.Append($"WHEN D.TakeoffQuantity = '{quantity.Key.EscapeApostropheForSql()}' THEN {quantity.Value.TableAlias}.[{quantity.Key}]");
                AppendNewLine(Indentation.Same, sb, ref depth);
            }

            if (secondaryColumnCatalog != null)
            {
                foreach (var quantity in secondaryColumnCatalog.UtilizedTakeoffQuantityMetadata.Where(x => !primaryColumnCatalog.UtilizedTakeoffQuantityMetadata.ContainsKey(x.Key) && x.Key.ToLowerInvariant() != "count"))
                {
                    sb.Append($"WHEN D.TakeoffQuantity = '{quantity.Key.EscapeApostropheForSql()}' THEN 0");
                    AppendNewLine(Indentation.Same, sb, ref depth);
                }
            }

            sb.Append("ELSE NULL END");
            AppendNewLine(Indentation.Same, sb, ref depth);
            ExitComment(sb);
        }

        /// <summary>
        /// Iterates the primary quantities but reads a column only when the secondary catalog has
        /// that quantity with currency; otherwise it yields a typed NULL float.
        /// </summary>
        protected virtual Query VisitTakeoffQuantityValueCaseForSecondaryInstances(Query query, IModelVersionColumnCatalog primaryColumnCatalog, IModelVersionColumnCatalog secondaryColumnCatalog)
        {
            EnterComment();
            _stringBuilder.Append("TakeoffQuantityValue = CASE WHEN D.TakeoffQuantity = 'Count' THEN 1");
            AppendNewLine(Indentation.Same);
            var quantities = primaryColumnCatalog.UtilizedTakeoffQuantityMetadata.Where(x => x.Key.ToLowerInvariant() != "count");
            foreach (var quantity in quantities)
            {
                _stringBuilder.AppendFormat("WHEN D.TakeoffQuantity = '{0}' THEN {1}", quantity.Key.EscapeApostropheForSql(), (secondaryColumnCatalog.QuantityMetadataWithCurrency.ContainsKey(quantity.Key) ? $"{quantity.Value.TableAlias}.[{quantity.Key}]" : "CAST(Null as float)"));
                AppendNewLine(Indentation.Same);
            }
            _stringBuilder.Append("ELSE NULL END");
            AppendNewLine(Indentation.Same);
            ExitComment();
            return query;
        }

        /// <summary>
        /// Sums the per-row cost columns produced by VisitAllTotalCosts. It writes a leading comma
        /// because it follows other select items.
        /// </summary>
        protected virtual Query VisitAllTotalCostsAggregated(Query query, IModelVersionColumnCatalog columnCatalog)
        {
            EnterComment();
            var totalCost = new List<string> { $"Count_TotalCost = Sum(Count_TotalCost)" };
            totalCost.AddRange(columnCatalog.QuantityMetadataWithCurrency.Where(x => x.Key.ToLowerInvariant() != "count").
                Select(quantity => $"[{quantity.Key}_TotalCost] = Sum([{quantity.Key}_TotalCost]){Environment.NewLine}"));
            _stringBuilder.AppendFormat(",{0}", string.Join(", ", totalCost));
            ExitComment();
            return query;
        }

        /// <summary>
        /// Per-row cost columns named after each quantity with a _TotalCost suffix, using the same
        /// unit conversion rule as TotalCostCaseForInstances. Unlike the aggregated form it writes
        /// no leading comma.
        /// </summary>
        protected virtual Query VisitAllTotalCosts(Query query, IModelVersionColumnCatalog columnCatalog)
        {
            EnterComment();
            var totalCost = new List<string> { $"Count_TotalCost = Q.UnitCost" };
            totalCost.AddRange(columnCatalog.QuantityMetadataWithCurrency.Where(x => x.Key.ToLowerInvariant() != "count").
                Select(quantity => quantity.Value.Unit?.Id != quantity.Value.SourceUnit?.Id
                    ? $"[{quantity.Key}_TotalCost] = {Unit.ConstructConversionExpression(quantity.Value.SourceUnit, quantity.Value.Unit, $"{quantity.Value.TableAlias}.[{quantity.Key}]")}*Q.UnitCost{Environment.NewLine}"
                    : $"[{quantity.Key}_TotalCost] = {quantity.Value.TableAlias}.[{quantity.Key}]*Q.UnitCost{Environment.NewLine}"));
            _stringBuilder.AppendFormat("{0}", string.Join(", ", totalCost));
            ExitComment();
            return query;
        }

        /// <summary>
        /// The secondary quantity map is computed on first use and cached on the query, so later
        /// visits reuse it. The flag passed on is true only for comparisons that include quantity
        /// total cost.
        /// </summary>
        protected virtual Query VisitTakeoffQuantityValueCaseForSecondary(Query query, IModelVersionColumnCatalog primaryColumnCatalog, IModelVersionColumnCatalog secondaryColumnCatalog)
        {
            EnterComment();
            query.SecondaryQuantityMap ??= GetSecondaryQuantityMap(primaryColumnCatalog, secondaryColumnCatalog, query.AdditionalColumns);
            VisitTakeoffQuantityValueCaseForSecondary(query.SecondaryQuantityMap, primaryColumnCatalog, secondaryColumnCatalog, _stringBuilder, ref _depth, (query.QueryType == QueryType.ComparisonQuantityAndQuantityTotalCost));
            ExitComment();
            return query;
        }
        #endregion
    }
}
