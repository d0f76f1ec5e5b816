/*
 * Builds the SQL text for grouped and per-type item queries by appending fragments to the shared
 * _stringBuilder, choosing a single-model or a two-model comparison form from query.IsComparison.
 * VisitGroupBy and VisitItems are the entry points. The single GroupBy form writes Detail_CTE,
 * which groups instances per type and takeoff quantity, and then an outer SELECT that regroups
 * those rows by the group specification; Items groups per type directly. Comparison forms build
 * primary and secondary results and join them so a Variance column can be derived. Column helpers
 * emit comma-led fragments, so the order of calls decides where commas fall.
 */
using Assemble.Common.Dto;
using Assemble.Domain;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Exceptions;
using Assemble.Domain.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Assemble.Data.Readers
{
    public partial class SqlQueryVisitor
    {
        /// <summary>
        /// Writes one column per catalog property except Count, summing 1 for each row where the
        /// property is not null; since SUM over only NULLs yields NULL, the column is NULL when no
        /// row in the group has a value. Example: properties Width and Count with prefix P_ give
        /// ,SUM(CASE WHEN D.[Width] IS NULL THEN NULL ELSE 1 END) as [P_Width]. A null prefix adds
        /// nothing to the alias.
        /// </summary>
        protected virtual Query VisitAnyColumnNotNullSelect(Query query, IModelVersionColumnCatalog columnCatalog, string prefix = null)
        {
            EnterComment();

            var anyNotNullCount = string.Join(",",columnCatalog.Metadata.Where(x => x.PropertyName != "Count").Select(x => $"SUM(CASE WHEN D.[{x.PropertyName}] IS NULL THEN NULL ELSE 1 END) as [{prefix}{x.PropertyName}]"));
            // Empty metadata, or metadata holding only Count, joins to an empty string, so nothing
            // is written and no stray comma reaches the SELECT list.
            if(!string.IsNullOrWhiteSpace(anyNotNullCount))
            {
                _stringBuilder.AppendFormat(",{0}", anyNotNullCount);
            }


            ExitComment();
            return query;
        }

        /// <summary>
        /// Appends aggregate expressions for quantity columns, choosing both the column set and the
        /// aggregation helper from the query type; each helper may return several expressions per
        /// column, which are flattened and comma-joined, using table alias D and the given prefix.
        /// </summary>
        protected virtual Query VisitAggregatedQuantityColumns(Query query, IModelVersionColumnCatalog columnCatalog, string prefix = null)
        {
            EnterComment();

            // Default column set is the quantity metadata including currency columns; only Summary
            // and GroupBy replace it below.
            var scopedQuantities = columnCatalog.QuantityMetadataWithCurrency;
            Func<PropertyMetadata, IModelVersionColumnCatalog, string, string, IEnumerable<string>> aggregationFunction;

            switch (query.QueryType)
            {
                case QueryType.InstanceProperties:
                case QueryType.Items:
                case QueryType.ItemsWithCurrency:
                    aggregationFunction = GetNonScopedSummedColumnAggregation;
                    break;
                case QueryType.TreeEstimateByCode:
                    aggregationFunction = GetNonScopedSummedPropagatingNullColumnAggregation;
                    break;
                case QueryType.Summary:
                case QueryType.GroupBy:
                    // Summary and GroupBy narrow the set to the scoped quantities for the
                    // requested additional columns and drop those whose unit dimension is
                    // Currency.
                    scopedQuantities = columnCatalog.ScopedQuantityData(query.AdditionalColumns).Where(x => x.Value.Unit.DimensionType.Description != "Currency").ToDictionary(x => x.Key, x => x.Value);
                    aggregationFunction = GetScopedColumnAggregation;
                    break;
                default:
                    aggregationFunction = GetScopedColumnAggregation;
                    break;
            }


            // The Count key is skipped because the item and group selects already emit Count(*) as
            // Count, and a second column would repeat that alias.
            var scopedQuantityColumnAgg = string.Join(", ", scopedQuantities.Where(x => x.Key != "Count").SelectMany(column => aggregationFunction(column.Value, columnCatalog, "D", prefix)));
            if (!string.IsNullOrWhiteSpace(scopedQuantityColumnAgg))
            {
                _stringBuilder.AppendFormat(",{0}", scopedQuantityColumnAgg);
            }

            ExitComment();
            return query;
        }

        /// <summary>
        /// For a comparison the whole text comes from VisitGroupByVariance; otherwise the shape is
        /// With [data tree CTE,] Detail_CTE AS (...) followed by the outer SELECT reading
        /// Detail_CTE.
        /// </summary>
        protected virtual Query VisitGroupBy(Query query)
        {
            EnterComment();

            if (query.IsComparison)
            {
                VisitGroupByVariance(query);
            } else
            {
                _stringBuilder.Append("With ");

                // VisitDataTreeCte reports whether it wrote a CTE; the comma is added only then,
                // so With is never followed directly by a comma.
                if (VisitDataTreeCte(query, new List<IModelVersionColumnCatalog>() { _primaryModelVersionColumnCatalog }, false))
                {
                    _stringBuilder.Append(",");
                }

                _stringBuilder.AppendLine($"Detail_CTE AS").Append("(");

                VisitGroupBySubQuery(query, _primaryModelVersionColumnCatalog);

                AppendNewLine(Indentation.Same);

                _stringBuilder.AppendLine().Append(")");

                AppendNewLine(Indentation.Outer);

                // The outer query collapses the per-type, per-takeoff-quantity rows of Detail_CTE
                // to one row per GroupByClause value.
                VisitGroupByOuterQuery(query, _primaryModelVersionColumnCatalog);
            }
           

            ExitComment();

            return query;
        }
        /// <summary>
        /// Writes the Joined_Instances CTE from the primary and secondary catalogs, then one SELECT
        /// that sums both sides per GroupByClause and derives Variance.
        /// </summary>
        protected virtual Query VisitGroupByVariance(Query query)
        {
            EnterComment();

            VisitJoinedInstancesCte(query, new ColumnCatalogPair(_primaryModelVersionColumnCatalog, _secondaryModelVersionColumnCatalog));

            _stringBuilder.Append("SELECT");

            AppendNewLine(Indentation.Same);

            _stringBuilder.AppendFormat("{0},", query.GroupSpecification.SelectClause);

            AppendNewLine(Indentation.Same);

            // The fixed columns up to Primary_Count end with their own comma; from Secondary_Count
            // on, each fragment starts with a comma instead.
            _stringBuilder.AppendFormat("[{0}] = Sum([{0}]),", Constants.TotalCostPropertyName);

            VisitConsistencyValueDefinition(query, "TakeoffQuantity", true, true, string.Empty, null);

            AppendNewLine(Indentation.Same);

            _stringBuilder.Append($"Sum(Primary_Count) as Primary_Count,");

            AppendNewLine(Indentation.Same);

            _stringBuilder.Append($"Sum(Secondary_Count) as Secondary_Count");

            AppendNewLine(Indentation.Same);

            _stringBuilder.Append($",Sum(Primary_TakeoffQuantityValue) as Primary_TakeoffQuantityValue");

            AppendNewLine(Indentation.Same);

            _stringBuilder.Append($",Sum(Secondary_TakeoffQuantityValue) as Secondary_TakeoffQuantityValue");

            AppendNewLine(Indentation.Same);

            // Variance is computed only when every row in the group shares one takeoff quantity
            // (Max equals Min of the coalesced value), so values of different quantities are never
            // subtracted; missing values count as 0. Example: rows Area and Area with primary 10
            // and 5 and secondary 12 give 15 - 12 = 3; a group mixing Area and Volume, or one with
            // no quantity at all, gets NULL.
            _stringBuilder.Append($",Variance = CASE WHEN Max(COALESCE([PrimaryTakeoffQuantity], [SecondaryTakeoffQuantity])) = Min(COALESCE([PrimaryTakeoffQuantity], [SecondaryTakeoffQuantity])) THEN Sum( ISNULL(Primary_TakeoffQuantityValue,0)) - Sum(ISNULL(Secondary_TakeoffQuantityValue,0)) ELSE NULL END");

            AppendNewLine(Indentation.Same);

            _stringBuilder.Append("FROM Joined_Instances");

            AppendNewLine(Indentation.Same);

            AppendNewLine(Indentation.Same);

            _stringBuilder.AppendFormat("GROUP BY {0}", query.GroupSpecification.GroupByClause);

       

            ExitComment();

            return query;
        }

        /// <summary>
        /// The ORDER BY is appended only in the single form; in the comparison form
        /// VisitItemsSingle is placed inside Primary_CTE, where SQL Server rejects ORDER BY without
        /// TOP.
        /// </summary>
        protected virtual Query VisitItems(Query query)
        {

            EnterComment();

            if (query.IsComparison)
            {
                VisitItemsVariance(query);
            }
            else
            {
                VisitItemsSingle(query, _primaryModelVersionColumnCatalog);

                _stringBuilder.Append($"Order By D.CategoryName, D.FamilyName, D.TypeName");
            }
            

            ExitComment();
            return query;
        }

        /// <summary>
        /// Produces SELECT ... FROM (filtered denormalized instances) GROUP BY type, one row per
        /// TypeId with its names and aggregates; it writes no ORDER BY so it can also be embedded
        /// in a CTE.
        /// </summary>
        protected virtual Query VisitItemsSingle(Query query, IModelVersionColumnCatalog columnCatalog)
        {
            EnterComment();

            VisitItemsSelect(query, columnCatalog);

            AppendNewLine(Indentation.Same);

            _stringBuilder.Append("FROM");

            AppendNewLine(Indentation.Inner);

            VisitItemsSubQuery(query, columnCatalog);

            AppendNewLine(Indentation.Outer);

            // The fixed non-aggregated columns written by VisitItemsSelect are listed here; adding
            // a plain column there requires adding it to this list as well.
            _stringBuilder.Append("Group By D.TypeId, D.CategoryName, D.FamilyName, D.TypeName");

            AppendNewLine(Indentation.Same);

            ExitComment();
            return query;
        }

        /// <summary>
        /// Builds Primary_CTE from the primary catalog, then Secondary_CTE, which full-outer-joins
        /// it with the grouped secondary model on SourceId so types found in only one model still
        /// appear, and finally selects every Secondary_CTE column plus Variance.
        /// </summary>
        protected virtual Query VisitItemsVariance(Query query)
        {
            EnterComment();

            // The secondary quantity map is computed once and stored on the query, so later calls
            // with the same query reuse it; VisitTotalCostForVariance below reads it.
            if (query.SecondaryQuantityMap == null) query.SecondaryQuantityMap = GetSecondaryQuantityMap(this._primaryModelVersionColumnCatalog, this._secondaryModelVersionColumnCatalog, query.AdditionalColumns);

            _stringBuilder.Append("With Primary_CTE");

            AppendNewLine(Indentation.Same);

            _stringBuilder.Append("AS (");

            AppendNewLine(Indentation.Inner);

            VisitItemsSingle(query, _primaryModelVersionColumnCatalog);
            
            AppendNewLine(Indentation.Outer);
            
            _stringBuilder.AppendFormat($"),");

            AppendNewLine(Indentation.Same);

            _stringBuilder.Append($"Secondary_CTE");

            AppendNewLine(Indentation.Same);

            _stringBuilder.Append("AS (");

            AppendNewLine(Indentation.Inner);

            _stringBuilder.Append("SELECT");

            AppendNewLine(Indentation.Same);

            _stringBuilder.Append($"A.SourceId as PrimaryId, B.SourceId as SecondaryId,");

            AppendNewLine(Indentation.Same);

            _stringBuilder.Append($"A.CategoryName as PrimaryCategoryName, B.CategoryName as SecondaryCategoryName,");

            AppendNewLine(Indentation.Same);

            _stringBuilder.Append($"A.TypeName as PrimaryTypeName, B.TypeName as SecondaryTypeName,");

            AppendNewLine(Indentation.Same);

            _stringBuilder.Append($"A.FamilyName as PrimaryFamilyName, B.FamilyName as SecondaryFamilyName,");

            AppendNewLine(Indentation.Same);

            // For a type found only in the secondary model all A columns are NULL, so the display
            // value falls back to B; FamilyName, TypeName and TakeoffQuantity follow the same
            // rule.
            _stringBuilder.Append($"CASE WHEN A.SourceId is null THEN  B.CategoryName ELSE A.CategoryName END as CategoryName,");

            AppendNewLine(Indentation.Same);

            _stringBuilder.Append($"CASE WHEN A.SourceId is null THEN  B.FamilyName ELSE A.FamilyName END as FamilyName,");

            AppendNewLine(Indentation.Same);

            _stringBuilder.Append($"CASE WHEN A.SourceId is null THEN  B.TypeName ELSE A.TypeName END as TypeName, ");

            AppendNewLine(Indentation.Same);

            _stringBuilder.Append($"A.TakeoffQuantity as PrimaryTakeoffQuantity, B.TakeoffQuantity as SecondaryTakeoffQuantity,");

            AppendNewLine(Indentation.Same);

            _stringBuilder.Append($"A.TakeoffQuantityValue as Primary_TakeoffQuantityValue");

            AppendNewLine(Indentation.Same);

            // Unlike the primary value copied from A, the secondary takeoff quantity value comes
            // from a helper given both catalogs; the next fragment begins with its own comma.
            VisitTakeoffQuantityValueCaseForSecondary(query, this._primaryModelVersionColumnCatalog, this._secondaryModelVersionColumnCatalog);

            _stringBuilder.Append($",CASE WHEN A.SourceId is null THEN  B.TakeoffQuantity ELSE A.TakeoffQuantity END as TakeoffQuantity,");

            AppendNewLine(Indentation.Same);

            _stringBuilder.Append($"A.Count as Primary_Count, B.Count as Secondary_Count,");

            AppendNewLine(Indentation.Same);

            _stringBuilder.Append($"A.UnitCost as Primary_UnitCost, B.UnitCost as Secondary_UnitCost");

            AppendNewLine(Indentation.Same);

            VisitTotalCostForVariance(query, this._primaryModelVersionColumnCatalog, this._secondaryModelVersionColumnCatalog, query.SecondaryQuantityMap, false);

            AppendNewLine(Indentation.Same);

            _stringBuilder.Append("FROM Primary_CTE as A");

            AppendNewLine(Indentation.Same);

            _stringBuilder.Append("FULL OUTER JOIN");

            AppendNewLine(Indentation.Same);

            _stringBuilder.Append("(");

            AppendNewLine(Indentation.Inner);

            // The secondary side repeats the item select against the secondary catalog and also
            // appends its aggregated quantity columns, which the primary side in Primary_CTE does
            // not.
            VisitItemsSelect(query, this._secondaryModelVersionColumnCatalog);

            VisitAggregatedQuantityColumns(query, this._secondaryModelVersionColumnCatalog);

            AppendNewLine(Indentation.Same);

            _stringBuilder.Append("FROM");

            AppendNewLine(Indentation.Inner);

            VisitItemsSubQuery(query, this._secondaryModelVersionColumnCatalog);

            AppendNewLine(Indentation.Outer);

            _stringBuilder.Append("Group By D.TypeId, CategoryName, D.FamilyName, D.TypeName");

            AppendNewLine(Indentation.Outer);

            // ISNULL maps a missing SourceId to 0 on both sides, so the rows whose TypeId was
            // NULL, grouped together in each model, match each other; plain equality never matches
            // NULL to NULL.
            _stringBuilder.Append($") as B on ISNULL(A.SourceId, 0) = ISNULL(B.SourceId,0)");

            AppendNewLine(Indentation.Outer);

            _stringBuilder.Append($")");

            AppendNewLine(Indentation.Same);

            // Variance is primary minus secondary with missing values as 0, but only for rows
            // present in the primary model whose takeoff quantity is not the
            // UnitDataConstants.MultipleValues marker; secondary-only rows get NULL. Example:
            // primary 40 with no secondary row gives 40 - 0 = 40.
            _stringBuilder.AppendFormat("SELECT *,Variance = CASE WHEN [PrimaryTakeoffQuantity] is not null AND [PrimaryTakeoffQuantity] <> '{0}' THEN ISNULL(Primary_TakeoffQuantityValue,0) - ISNULL(Secondary_TakeoffQuantityValue,0) ELSE NULL END FROM Secondary_CTE", UnitDataConstants.MultipleValues);

            ExitComment();

            return query;
        }

        /// <summary>
        /// Writes the item-level SELECT list: TypeId cast to bigint as SourceId, the names, the row
        /// count, aggregated unit cost, takeoff quantity, total cost, takeoff quantity value and
        /// then the additional columns. The commas between these fragments are written here, and
        /// the additional columns add their own leading comma.
        /// </summary>
        protected virtual Query VisitItemsSelect(Query query, IModelVersionColumnCatalog columnCatalog)
        {
            EnterComment();

            _stringBuilder.Append("SELECT CAST(D.TypeId as bigint) as SourceId, D.CategoryName, Count(*) as Count, D.FamilyName, D.TypeName, ");
            
            AppendNewLine(Indentation.Same);

            VisitUnitCostAggregated(query, true, $"D.");

            VisitTakeoffQuantity(query, null, false, "D.");

            _stringBuilder.Append(",");

            VisitTotalCostAggregated(query);

            _stringBuilder.Append(",");

            VisitTakeoffQuantityValue(query, "D.");


            AppendNewLine(Indentation.Same);

            VisitItemsAdditionalColumns(query, columnCatalog);

            

            ExitComment();
            return query;
        }

        /// <summary>
        /// FROM body shared by both sides of an item query: denormalized instances with outer
        /// joins, followed by the query's WHERE clause built against the same catalog.
        /// </summary>
        protected virtual Query VisitItemsSubQuery(Query query, IModelVersionColumnCatalog columnCatalog)
        {
            EnterComment();

            VisitDenormalizedInstances(query, columnCatalog, withOuterJoins: true);

            AppendNewLine(Indentation.Same);

            VisitWhereClause(query, columnCatalog);

            ExitComment();
            return query;
        }

        /// <summary>
        /// Body of Detail_CTE: one row per TypeId and TakeoffQuantity within each group-by
        /// combination, carrying count, unit cost, total cost, takeoff quantity value and
        /// aggregated additional columns. Grouping on TakeoffQuantity keeps different quantities in
        /// separate rows, which the outer query then checks for agreement.
        /// </summary>
        protected virtual Query VisitGroupBySubQuery(Query query, IModelVersionColumnCatalog columnCatalog)
        {
            EnterComment();

            AppendNewLine(Indentation.Inner);

            _stringBuilder.Append("SELECT ");

            AppendNewLine(Indentation.Same);

            VisitGroupBySelect(query);

            AppendNewLine(Indentation.Same);

            _stringBuilder.Append(",");

            VisitTakeoffQuantityValue(query, "D.");

            AppendNewLine(Indentation.Same);

            VisitGroupByAggregatedAdditionalColumns(query, columnCatalog);

            AppendNewLine(Indentation.Same);

            _stringBuilder.Append("FROM");

            AppendNewLine(Indentation.Same);

            VisitDenormalizedInstances(query, columnCatalog, withOuterJoins: true);

            AppendNewLine(Indentation.Same);

            VisitWhereClause(query, columnCatalog);

            AppendNewLine(Indentation.Same);

            // GroupByClauseWithAlias has to cover the same fields as the SelectClauseWithAlias
            // written by VisitGroupBySelect, or SQL rejects the non-aggregated columns.
            _stringBuilder.AppendFormat("GROUP BY D.TypeId, D.TakeoffQuantity, {0}", query.GroupSpecification.GroupByClauseWithAlias);

            ExitComment();
            return query;
        }

        protected virtual Query VisitGroupByOuterQuery(Query query, IModelVersionColumnCatalog columnCatalog)
        {
            EnterComment();

            // UnitCost survives the regroup only when all detail rows agree, with NULL treated as
            // 0 for the comparison. Example: 5 and 5 give 5; 5 and 7 give NULL; 0 and NULL compare
            // equal and give Max = 0.
            _stringBuilder.AppendFormat("SELECT {0}, Sum(Count) as Count, CASE WHEN Max(ISNULL([UnitCost],0)) = Min(ISNULL([UnitCost],0)) THEN Max([UnitCost]) ELSE NULL END  as [UnitCost],", query.GroupSpecification.SelectClause);

            AppendNewLine(Indentation.Same);

            VisitTakeoffQuantityValue(query, string.Empty);

            AppendNewLine(Indentation.Same);

            VisitGroupByAdditionalColumns(query);

            AppendNewLine(Indentation.Same);

            VisitTakeoffQuantity(query, null, true, string.Empty);

            AppendNewLine(Indentation.Same);

            _stringBuilder.Append("FROM Detail_CTE Results");

            AppendNewLine(Indentation.Same);

            _stringBuilder.AppendFormat("GROUP BY {0}", query.GroupSpecification.GroupByClause);

            AppendNewLine(Indentation.Same);

            ExitComment();

            return query;
        }

        /// <summary>
        /// Performs the same regrouping as VisitGroupByOuterQuery but reads {prefix}Detail_CTE and
        /// prefixes the select aliases. Example: prefix Primary_ names the unit cost
        /// [Primary_UnitCost] and reads FROM Primary_Detail_CTE Results. The prefix is also written
        /// directly before the takeoff quantity value fragment.
        /// </summary>
        protected virtual Query VisitGroupByVarianceOuterQuery(Query query, IModelVersionColumnCatalog columnCatalog, string prefix)
        {
            EnterComment();

            _stringBuilder.AppendFormat("SELECT {0}, CASE WHEN Max(ISNULL([UnitCost],0)) = Min(ISNULL([UnitCost],0)) THEN Max([UnitCost]) ELSE NULL END  as [{1}UnitCost],", query.GroupSpecification.GetSelectClauseWithPrefix(prefix), prefix);

            VisitTotalCostAggregated(query, prefix);

            _stringBuilder.AppendFormat(",{0}", prefix);

            VisitTakeoffQuantityValue(query, string.Empty);

            AppendNewLine(Indentation.Same);

            VisitTakeoffQuantity(query, prefix, true, string.Empty);

            AppendNewLine(Indentation.Same);

            _stringBuilder.AppendFormat("FROM {0}Detail_CTE Results", prefix);

            AppendNewLine(Indentation.Same);

            _stringBuilder.AppendFormat("GROUP BY {0}", query.GroupSpecification.GroupByClause);

            ExitComment();

            return query;
        }

        /// <summary>
        /// Writes the leading Detail_CTE columns: row count, takeoff quantity, aggregated unit cost
        /// and total cost, then the group-by select columns.
        /// </summary>
        protected virtual Query VisitGroupBySelect(Query query)
        {
            EnterComment();

            _stringBuilder.Append($"Count(*) as Count, D.TakeoffQuantity,");

            VisitUnitCostAggregated(query, true, "D.");

            VisitTotalCostAggregated(query);
     

            // A null GroupSpecification writes no group columns here.
            if(query.GroupSpecification != null)
            {
                // TypeId is appended unless the select clause already contains it; string.Contains
                // is an ordinal, case-sensitive substring test, so any text containing TypeId
                // suppresses it, while typeid does not.
                var selectClauseTypeId = query.GroupSpecification.SelectClauseWithAlias.Contains("TypeId") ? string.Empty : ", D.[TypeId]";

                _stringBuilder.AppendFormat(", {0}{1} ", query.GroupSpecification.SelectClauseWithAlias, selectClauseTypeId);
            }

            return query;
        }

        /// <summary>
        /// Writes the Detail_CTE aggregates for additional columns. The included list names columns
        /// to leave out: the fixed columns the select already writes plus every group-by field,
        /// compared in lower case.
        /// </summary>
        protected virtual Query VisitGroupByAggregatedAdditionalColumns(Query query, IModelVersionColumnCatalog columnCatalog)
        {
            EnterComment();

            if (query.AdditionalColumns.Any())
            {

                var included = new[] { "count", "takeoffquantity", "typeid", "unitcost",Constants.TotalCostPropertyName.ToLowerInvariant() }.Concat(query.GroupSpecification.GroupByFieldsAndValues.Select(x => x.Item1.ToLowerInvariant()));
                var aggregateFunctions = query.AdditionalColumns.Where(x => !included.Contains(x.ToLowerInvariant())).SelectMany(x => GetGroupLevelAdditionalColumnAggregate(x, columnCatalog.Metadata));
                var columnsAggregate = string.Join(", ", aggregateFunctions);

                if(!string.IsNullOrWhiteSpace(columnsAggregate))
                {
                    _stringBuilder.AppendFormat(",{0}", columnsAggregate);
                }
            }
            ExitComment();
            return query;
        }

        /// <summary>
        /// Builds the skip list for item-level additional columns and delegates to
        /// VisitAdditionalColumns. With excludeQuantities, requested columns that are keys of
        /// QuantityMetadata are skipped too; the key lookup uses the dictionary's own comparer, and
        /// the names are lowercased to match the later comparison.
        /// </summary>
        protected virtual Query VisitItemsAdditionalColumns(Query query, IModelVersionColumnCatalog columnCatalog, bool leadingComma = true, bool excludeQuantities = false)
        {
            var included = new[] { "count", "takeoffquantity", "typeid", "unitcost", Constants.TotalCostPropertyName.ToLowerInvariant() };

            if(excludeQuantities)
            {
                included = included.Concat(query.AdditionalColumns.Where(x => columnCatalog.QuantityMetadata.ContainsKey(x)).Select(x => x.ToLowerInvariant())).ToArray();
            }

            return VisitAdditionalColumns(query, columnCatalog, included, leadingComma);
        }

        protected virtual Query VisitAdditionalColumns(Query query, IModelVersionColumnCatalog columnCatalog, IEnumerable<string> included, bool leadingComma = true)
        {
            EnterComment();

            if (query.AdditionalColumns.Any())
            {
                Func<string,Query, IModelVersionColumnCatalog, IEnumerable<string>> aggregationFunction;
                // GroupBy, GroupByWithCurrency and ItemCounts use the group form of each
                // additional column; every other query type uses the item-level form.
                switch(query.QueryType)
                {
                    case QueryType.GroupBy:
                    case QueryType.GroupByWithCurrency:
                    case QueryType.ItemCounts:
                        aggregationFunction = GetGroupAdditionalColumn;
                        break;
                    default:
                        aggregationFunction = GetItemLevelAdditionalColumn;
                        break;
                }


                // Names are lowercased before the lookup, so included must hold lowercase names;
                // each remaining column may expand to several expressions.
                var columnsAggregate = string.Join(", ", query.AdditionalColumns.Where(x => !included.Contains(x.ToLowerInvariant())).SelectMany(x => aggregationFunction(x, query, columnCatalog)));

                if(!string.IsNullOrWhiteSpace(columnsAggregate))
                {
                    // The format puts the optional comma ({1}) before the joined list ({0}); with
                    // leadingComma false the list is written with no separator.
                    _stringBuilder.AppendFormat("{1}{0}", columnsAggregate, leadingComma ? "," : string.Empty);
                }

            }

            ExitComment();
            return query;
        }





        /// <summary>
        /// Skip list for the outer GroupBy query: count, takeoffquantity, typeid, unitcost and
        /// every group-by field, always checked against the primary catalog.
        /// </summary>
        protected virtual Query VisitGroupByAdditionalColumns(Query query)
        {
            return VisitGroupByAdditionalColumns(query, this._primaryModelVersionColumnCatalog, new[] { "count", "takeoffquantity", "typeid", "unitcost" }.Concat(query.GroupSpecification.GroupByFieldsAndValues.Select(x => x.Item1.ToLowerInvariant())));
        }

        /// <summary>
        /// Writes GetGroupLevelAdditionalColumns output for each additional column not in included;
        /// no requested columns, or an empty result, writes nothing.
        /// </summary>
        protected virtual Query VisitGroupByAdditionalColumns(Query query, IModelVersionColumnCatalog columnCatalog, IEnumerable<string> included)
        {
            EnterComment();

            if (query.AdditionalColumns.Any())
            {
                var columnsAggregate = string.Join(", ", query.AdditionalColumns.Where(x => !included.Contains(x.ToLowerInvariant())).SelectMany(x => GetGroupLevelAdditionalColumns(x, columnCatalog.Metadata)));

                if(!string.IsNullOrWhiteSpace(columnsAggregate))
                {
                    _stringBuilder.AppendFormat(",{0}", columnsAggregate);
                }

               
            }
            ExitComment();
            return query;
        }
    }
}
