/*
 * Generates the T-SQL that compares element instances between a primary and a secondary model
 * version, appending every fragment to the shared _stringBuilder. VisitInstancesVariance writes
 * three chained CTEs. Primary_CTE comes from VisitInstancesSingle and Secondary_Instances from
 * VisitInstancesSecondary. Secondary_CTE full-outer-joins the two, so an element found in only one
 * version still yields a row, and the outer SELECT adds a Variance of the two takeoff quantity
 * values. The query's SecondaryQuantityMap is computed only while it is still null, and both the
 * secondary select and the total cost step then reuse it. The instance-set join helpers append
 * GetInstancesSetJoinSql output, which is an INNER JOIN when the query has instance rules for the
 * catalog and an empty string otherwise.
 */
using Assemble.Common.Data;
using Assemble.Common.Extensions;
using Assemble.Domain;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using Dapper;
using static Assemble.Common.Extensions.StringExtensionsCore;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Assemble.Data.Readers
{
    public partial class SqlQueryVisitor
    {
        /// <summary>
        /// Reads _primaryModelVersionColumnCatalog, _secondaryModelVersionColumnCatalog,
        /// _comparisonVersionPairs and _comparisonProperties, so they must be set before the call.
        /// The CTE order matters because Secondary_CTE refers to Primary_CTE both as alias A and
        /// inside correlated subqueries.
        /// </summary>
        protected virtual Query VisitInstancesVariance(Query query)
        {
            EnterComment();

            // A map already set on the query is kept. VisitInstancesSecondary carries the same
            // null check, so the map is only computed where it is still missing.
            if (query.SecondaryQuantityMap == null)
            {
                query.SecondaryQuantityMap = GetSecondaryQuantityMap(_primaryModelVersionColumnCatalog,
                    _secondaryModelVersionColumnCatalog, query.AdditionalColumns);
            }

            // PrimaryCTE
            _stringBuilder.Append("With Primary_CTE");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("AS (");
            AppendNewLine(Indentation.Inner);
            // The primary select becomes the body of the first CTE, which later expressions read
            // as Primary_CTE and, after the join, as alias A.
            VisitInstancesSingle(query, _primaryModelVersionColumnCatalog);
            AppendNewLine(Indentation.Outer);
            // AppendFormat with no arguments just appends the text, and the trailing comma chains
            // the next CTE into the same WITH clause.
            _stringBuilder.AppendFormat("),");
            AppendNewLine(Indentation.Same);

            // Secondary Instances
            _stringBuilder.Append("Secondary_Instances");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("AS (");
            AppendNewLine(Indentation.Inner);
            // Both catalogs are passed because the secondary select also takes scoped quantities
            // and the where-clause column names from the primary catalog.
            VisitInstancesSecondary(query, _primaryModelVersionColumnCatalog, _secondaryModelVersionColumnCatalog);
            AppendNewLine(Indentation.Outer);
            _stringBuilder.AppendFormat("),");
            AppendNewLine(Indentation.Same);

            // SecondaryCTE
            _stringBuilder.Append("Secondary_CTE");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("AS (");
            AppendNewLine(Indentation.Inner);
            _stringBuilder.Append("SELECT");
            AppendNewLine(Indentation.Same);

            // When ShouldHaveHandle agrees, the primary handle is used and the secondary one only
            // fills in when the primary side has none.
            if (ShouldHaveHandle(query))
            {
                _stringBuilder.Append("CASE WHEN A.Handle is null THEN B.Handle ELSE A.Handle END AS Handle,");
                AppendNewLine(Indentation.Same);
            }
           
            // Both ids are kept. After the full outer join, a row with no primary match has every
            // A column NULL, including PrimaryId, and likewise for SecondaryId.
            _stringBuilder.AppendFormat("A.{0} as PrimaryId, B.{0} as SecondaryId,", Constants.AssembleIdPropertyName);
            AppendNewLine(Indentation.Same);

            // ExternalId is added only when some comparison pair's primary catalog uses
            // ForgeAssembleIdProvider. The selector is SourceId, so a row whose primary SourceId
            // is NULL takes the secondary ExternalId.
            if (_comparisonVersionPairs.Any(cp => cp.PrimaryVersionColumnCatalog.UniqueIdProvider is ForgeAssembleIdProvider))
            {
                _stringBuilder.Append("CASE WHEN A.SourceId is null THEN B.ExternalId else A.ExternalId end as ExternalId,");
                AppendNewLine(Indentation.Same);
            }

            _stringBuilder.Append("CASE WHEN A.SourceId is null THEN B.SourceId else A.SourceId end as SourceId,");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("A.CategoryName as PrimaryCategoryName, B.CategoryName as SecondaryCategoryName,");
            AppendNewLine(Indentation.Same);
            // Model name and version come from the primary row when it exists and from the
            // secondary otherwise, so matched rows report the primary model version.
            _stringBuilder.AppendFormat("CASE WHEN A.AssembleId is null THEN B.{0} ELSE A.{0} END as {0},", Constants.AssembleModelNameProperty);
            AppendNewLine(Indentation.Same);
            _stringBuilder.AppendFormat("CASE WHEN A.AssembleId is null THEN B.{0} ELSE A.{0} END as {0},", "ModelVersionId");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("A.TypeName as PrimaryTypeName, B.TypeName as SecondaryTypeName,");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("A.FamilyName as PrimaryFamilyName, B.FamilyName as SecondaryFamilyName,");
            AppendNewLine(Indentation.Same);
            _stringBuilder.AppendFormat("CASE WHEN A.{0} is null THEN  B.CategoryName ELSE A.CategoryName END as CategoryName,", Constants.AssembleIdPropertyName);
            AppendNewLine(Indentation.Same);

            _stringBuilder.AppendFormat("CASE WHEN A.{0} is null THEN  B.FamilyName ELSE A.FamilyName END as FamilyName,", Constants.AssembleIdPropertyName); 
            AppendNewLine(Indentation.Same);
            _stringBuilder.AppendFormat("CASE WHEN A.{0} is null THEN  B.TypeName ELSE A.TypeName END as TypeName, ", Constants.AssembleIdPropertyName);
            AppendNewLine(Indentation.Same);
            // PrimaryTakeoffQuantity falls back to PIT, defined by the OUTER APPLY below, whenever
            // A.TakeoffQuantity is NULL, which includes every row with no primary match.
            _stringBuilder.Append("COALESCE(A.TakeoffQuantity, PIT.TakeoffQuantity) as PrimaryTakeoffQuantity, B.TakeoffQuantity as SecondaryTakeoffQuantity,");
            AppendNewLine(Indentation.Same);

            // A secondary-only row measured by 'Count' gets a primary value of 0 instead of NULL.
            // This string has no trailing comma, and the TakeoffQuantity CASE further down begins
            // with its own.
            _stringBuilder.AppendFormat("CASE WHEN A.{0} IS NULL AND B.TakeoffQuantity = 'Count' THEN 0 ELSE A.TakeoffQuantityValue END as Primary_TakeoffQuantityValue", Constants.AssembleIdPropertyName);
            AppendNewLine(Indentation.Same);

            // The final Variance expression reads Secondary_TakeoffQuantityValue, which is not
            // among the columns written literally in this method.
            VisitTakeoffQuantityValueCaseForSecondary(query, _primaryModelVersionColumnCatalog, _secondaryModelVersionColumnCatalog);

            // For a secondary-only row, the unit is borrowed from Primary_CTE rows with the same
            // type property when exactly one distinct TakeoffQuantity exists among them. For
            // example, three primary rows of that type all in 'Area' give 'Area'. If they disagree
            // or none exist, the count is not 1, so the row falls back to A, then PIT, then B.
            _stringBuilder.AppendFormat(",CASE WHEN A.{0} is null AND", Constants.AssembleIdPropertyName);
            AppendNewLine(Indentation.Inner);
            _stringBuilder.AppendFormat("EXISTS(SELECT Count(*) FROM Primary_CTE WHERE {0} = B.{0}) AND", _comparisonProperties.TypeProperty);

            AppendNewLine(Indentation.Same);

            _stringBuilder.AppendFormat("(SELECT Count(DISTINCT TakeoffQuantity) FROM Primary_CTE WHERE {0} = B.{0}) = 1 ", _comparisonProperties.TypeProperty);
            AppendNewLine(Indentation.Outer);
            _stringBuilder.AppendFormat("THEN  (SELECT TOP 1 TakeoffQuantity FROM  Primary_CTE WHERE {0} = B.{0}) ", _comparisonProperties.TypeProperty);
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("ELSE COALESCE(A.TakeoffQuantity, PIT.TakeoffQuantity, B.TakeoffQuantity) END as TakeoffQuantity, ");
            AppendNewLine(Indentation.Same);
            // Count uses plain subtraction, so it is NULL whenever either side is missing (1 -
            // NULL is NULL). UnitCost below uses ISNULL instead and treats a missing side as 0.
            _stringBuilder.Append("A.Count as Primary_Count, B.Count as Secondary_Count, Count = A.Count - B.Count,");
            AppendNewLine(Indentation.Same);
            _stringBuilder.Append("A.UnitCost as Primary_UnitCost, B.UnitCost as Secondary_UnitCost");
            AppendNewLine(Indentation.Same);

            // Worked example: a primary UnitCost of 12.5 with no secondary row gives 12.5 - 0 =
            // 12.5.
            _stringBuilder.Append(",[UnitCost] = ISNULL(A.[UnitCost],0) - ISNULL(B.[UnitCost], 0)");
            AppendNewLine(Indentation.Same);

            // The total cost columns are produced by this helper, which receives the same quantity
            // map that was used for the secondary select.
            VisitTotalCostForVariance(query, _primaryModelVersionColumnCatalog, _secondaryModelVersionColumnCatalog, query.SecondaryQuantityMap, false);
            AppendNewLine(Indentation.Same);

            // Count, UnitCost and total cost already have dedicated columns above, so they are
            // filtered out. Each remaining additional column gets primary and secondary values,
            // their _TypeScope flags, and a difference that treats a missing side as 0.
            var nonTakeoffAdditionalVarianceColumns = query.AdditionalColumns.Where(x => x != "Count" && x != "UnitCost" 
                                                                                      && x != Constants.TotalCostPropertyName).ToList();
            if (nonTakeoffAdditionalVarianceColumns.Any())
            {
                // Each iteration's text opens with a comma and ends without one, so consecutive
                // columns chain into a valid select list.
                foreach (var column in nonTakeoffAdditionalVarianceColumns)
                {
                    _stringBuilder.AppendFormat(",A.[{0}] as [Primary_{0}], A.[{0}_TypeScope] as [Primary_{0}_TypeScope],", column);
                    AppendNewLine(Indentation.Same);
                    _stringBuilder.AppendFormat("B.[{0}] as [Secondary_{0}], B.[{0}_TypeScope] as [Secondary_{0}_TypeScope],", column);
                    AppendNewLine(Indentation.Same);
                    _stringBuilder.AppendFormat("[{0}] = ISNULL(A.[{0}],0) - ISNULL(B.[{0}], 0)", column);
                }
            }

            _stringBuilder.Append("FROM Primary_CTE as A");
            AppendNewLine(Indentation.Same);
            // FULL OUTER JOIN keeps unmatched rows from both CTEs, which is how additions and
            // removals between versions appear.
            _stringBuilder.Append("FULL OUTER JOIN");
            AppendNewLine(Indentation.Same);
            // Elements are paired on the source property. An element with no source value is never
            // paired, so it appears as a row of its own. When both model versions are merged models, the source
            // document id must match as well, because a source value alone can repeat across the
            // documents in a merged model.
            _stringBuilder.AppendFormat("Secondary_Instances as B on {1} A.{0} = B.{0}", _comparisonProperties.SourceProperty,
                (_primaryModelVersionColumnCatalog.IsMergedModel && _secondaryModelVersionColumnCatalog.IsMergedModel) ? "A.SourceDocumentId = B.SourceDocumentId AND" : string.Empty );
            AppendNewLine(Indentation.Same);
            // PT reads the primary schema's type row for the type id of whichever side is present,
            // restricted to B.CategoryId. For a primary-only row B.CategoryId is NULL, so the
            // equality fails and both applies yield NULL.
            _stringBuilder.AppendFormat(@"OUTER APPLY (
                    SELECT TakeoffQuantity FROM [{0}].[Data] Where IsType = 1 AND {1} = COALESCE(A.{1}, B.{1}) AND CategoryId = B.CategoryId
                    ) as PT", _primaryModelVersionColumnCatalog.Schema, _comparisonProperties.OuterApplyTypeId);
            AppendNewLine(Indentation.Same);
            // PIT groups the primary schema's instance rows of that type and category and returns
            // their takeoff quantity only when MAX equals MIN. For example, 'Length','Length'
            // gives 'Length', while 'Length','Area' gives NULL.
            _stringBuilder.AppendFormat(@"OUTER APPLY (
                SELECT CASE WHEN Max(TakeoffQuantity) = Min(TakeoffQuantity) THEN Max(TakeoffQuantity) ELSE NULL END as TakeoffQuantity 
                FROM [{0}].[Data] Where IsType = 0 AND {1} = COALESCE(A.{1},B.{1}) AND CategoryId = B.CategoryId
                GROUP BY CategoryId, {1}
                ) as PIT", _primaryModelVersionColumnCatalog.Schema, _comparisonProperties.OuterApplyTypeId);
            AppendNewLine(Indentation.Outer);
            _stringBuilder.Append(")");
            AppendNewLine(Indentation.Same);
            // Variance is computed outside Secondary_CTE because T-SQL cannot reference a column
            // alias in the same SELECT list that defines it. It is NULL when neither side has a
            // takeoff quantity; otherwise a missing value counts as 0, so 10 and NULL give 10.
            _stringBuilder.Append("SELECT *,Variance = CASE WHEN [PrimaryTakeoffQuantity] is not null OR [SecondaryTakeoffQuantity] is not null THEN ISNULL(Primary_TakeoffQuantityValue,0) - ISNULL(Secondary_TakeoffQuantityValue,0) ELSE NULL END FROM Secondary_CTE");

            ExitComment();

            return query;
        }

        /// <summary>
        /// Writes the body of Secondary_Instances: secondary Data rows D joined to their Quantity
        /// row Q and category C, and through TD and T to the type's data and quantity rows. Columns
        /// are aliased so they line up with the primary side for the join in Secondary_CTE.
        /// </summary>
        protected virtual Query VisitInstancesSecondary(Query query, IModelVersionColumnCatalog primaryColumnCatalog, IModelVersionColumnCatalog secondaryColumnCatalog)
        {
            EnterComment();
            AppendNewLine(Indentation.Inner);
            // Every row carries Count = 1, and DISTINCT collapses identical rows that the joins
            // produce. The Assemble id is built by the query's unique id provider from D and the
            // secondary model version id.
            _stringBuilder.AppendFormat(
                "SELECT Distinct 1 as Count, {0} as {1},  D.TypeId as TypeId, {2} as {3},",
                query.UniqueIdProvider.Id("D", secondaryColumnCatalog.ModelVersionId),
                Constants.AssembleIdPropertyName,
                query.UniqueIdProvider.TypeId("D"),
                Constants.AssembleTypeIdPropertyName);
            AppendNewLine(Indentation.Same);
            // The model name goes inside an N'...' Unicode literal after EscapeApostropheForSql,
            // while the version id is written as a bare value.
            _stringBuilder.AppendFormat("N'{0}' as {1}, {2} as ModelVersionId,",
                secondaryColumnCatalog.ModelName.EscapeApostropheForSql(),
                Constants.AssembleModelNameProperty,
                secondaryColumnCatalog.ModelVersionId);
            AppendNewLine(Indentation.Same);

            // UniqueId columns are selected only when the secondary metadata has that key, because
            // the generic list below filters them out.
            if (secondaryColumnCatalog.DataMetadata.ContainsKey("UniqueId"))
            {
                _stringBuilder.Append(" TD.UniqueId as UniqueTypeId, D.UniqueId,");
                AppendNewLine(Indentation.Same);
            }

            // Builds the generic column list from fixed names plus group-by, additional and
            // where-clause columns, lower-cased for a case-insensitive match. Id and model-name
            // columns are removed since they are written explicitly above.
            var propsToInclude = (new[] { "sourceid", "categoryname", "takeoffquantity", "typename", "familyname", "istype", "categoryid", "handle", "sourcedocumentid", "externalid" })
                .Concat(query.GroupSpecification.GroupByFieldsAndValues.Select(x => x.Item1.ToLowerInvariant()))
                .Concat(query.AdditionalColumns.Select(x => x.ToLowerInvariant()))
                .Concat(query.GetWhereClauseGenerator(primaryColumnCatalog).ColumnNames.Select(columnName => columnName.ToLowerInvariant()))
                .Where(x => x != "typeid" && x != "uniquetypeid" && x != "uniqueid" && x != Constants.AssembleModelNameProperty.ToLowerInvariant()).ToList();

            // Only columns present in the secondary metadata survive. Each metadata entry is
            // emitted once even if requested several times, aliased to its own property name.
            var propertyNames = secondaryColumnCatalog.DataMetadata
                .Where(x => propsToInclude.Contains(x.Key.ToLowerInvariant()))
                .Select(data => $"D.[{data.Value.PropertyName}] as [{data.Value.PropertyName}]").ToList();

            // Scoped quantities with currency should be present across all quick data categories
            var allColumnCatalogQuantities = primaryColumnCatalog.ScopedQuantityData(query.AdditionalColumns)
                .Union(secondaryColumnCatalog.ScopedQuantityData(query.AdditionalColumns),
                    new PropertyMetadataDictionaryEqualityComparer())
                    .Where(x => x.Key != "Count")
                    .ToDictionary(x => x.Key, x => x.Value);
            // Secondary non-quantity numerics are kept apart so quantities the secondary treats
            // that way are skipped in the loop below and are handled by the numeric step at the
            // end.
            var secondaryNonQuantityNumeric = secondaryColumnCatalog.ScopedNonQuantityNumericData(query.AdditionalColumns);
            var allColumnCatalogQuantityNumeric = primaryColumnCatalog.ScopedNonQuantityNumericData(query.AdditionalColumns)
                .Union(secondaryNonQuantityNumeric, new PropertyMetadataDictionaryEqualityComparer());

            // A quantity missing from the secondary currency metadata is written as CAST(Null as
            // float), so the column still exists with the same name on this side.
            foreach (var quantity in allColumnCatalogQuantities.Where(x => !secondaryNonQuantityNumeric.ContainsKey(x.Value.PropertyName)))
            {
                var hasQtyWCur = secondaryColumnCatalog.QuantityMetadataWithCurrency.ContainsKey(quantity.Value.PropertyName);
                propertyNames.Add($"{(hasQtyWCur ? $"{quantity.Value.TableAlias}.[{quantity.Value.PropertyName}]" : "CAST(Null as float)")} as [{quantity.Value.PropertyName}]");
                switch (quantity.Value.AggregationRule)
                {
                    // Quantities with no aggregation rule always get a 0 flag.
                    case AggregationRule.None:
                        propertyNames.Add($"[{quantity.Value.PropertyName}_TypeScope] = 0 ");
                        break;
                    case AggregationRule.LatestValueWins:
                        // Without a secondary value the flag is 0. Otherwise it is 1 only when Q
                        // has a type and equals the type quantity T; the differing ISNULL defaults
                        // (0 and 1) stop two NULLs from counting as equal.
                        if (!hasQtyWCur)
                        {
                            propertyNames.Add($"[{quantity.Value.PropertyName}_TypeScope] = 0 ");
                        }
                        else
                        {
                            propertyNames.Add($"[{quantity.Value.PropertyName}_TypeScope] = CASE WHEN Q.TypeId IS NOT NULL AND ISNULL(Q.[{quantity.Value.PropertyName}],0) = ISNULL(T.[{quantity.Value.PropertyName}],1) THEN 1 ELSE 0 END");
                        }
                        break;
                    case AggregationRule.TypeScope:
                        // Only type-sourced properties get a flag here, comparing D with its type
                        // row TD. Both NULL compare equal (0 = 0) and give 1; other sources get no
                        // flag column.
                        if (quantity.Value.Source == PropertySource.Type)
                        {
                            propertyNames.Add($"[{quantity.Value.PropertyName}_TypeScope] = CASE WHEN D.TypeId IS NOT NULL AND ISNULL(D.[{quantity.Value.PropertyName}],0) = ISNULL(TD.[{quantity.Value.PropertyName}],0) THEN 1 ELSE 0 END");
                        }
                        break;
                }
            }

            // Holds (source expression, output alias) pairs for the primary-prefixed and
            // secondary-prefixed quantity columns.
            var quantitiesToCompare = new List<Tuple<string, string>>();

            // Find column comparison pairs from this specific query
            if (query.SecondaryQuantityMap == null)
            {
                query.SecondaryQuantityMap = GetSecondaryQuantityMap(primaryColumnCatalog,
                    secondaryColumnCatalog, query.AdditionalColumns);
            }

            // Reassigned to the primary quantities only. Each one reads the secondary column the
            // map pairs it with, so a primary quantity mapped to X becomes '<alias>.[X] as
            // [<PrimaryAlias><name>]'. Without a mapping a NULL float keeps the select list the
            // same shape.
            allColumnCatalogQuantities = primaryColumnCatalog.ScopedQuantityData(query.AdditionalColumns);
            foreach (var quantity in allColumnCatalogQuantities.Where(x => x.Key != "Count"))
            {
                string match;
                if (query.SecondaryQuantityMap.TryGetValue(quantity.Value.PropertyName, out match))
                {
                    quantitiesToCompare.Add(new Tuple<string, string>(quantity.Value.TableAlias + "." + match.Bracketize(),
                        PrimaryAlias + quantity.Value.PropertyName));
                }
                else
                {
                    quantitiesToCompare.Add(new Tuple<string, string>(
                        "cast(null as float)",
                        PrimaryAlias + quantity.Value.PropertyName));
                }
            }

            // Every named secondary quantity except Count is also exposed under the secondary
            // prefix, reading its own column.
            allColumnCatalogQuantities = secondaryColumnCatalog.ScopedQuantityData(query.AdditionalColumns);
            foreach (var quantity in allColumnCatalogQuantities.Where(x => x.Value.PropertyName != null && x.Key != "Count"))
            {
                var tableAlias = quantity.Value.TableAlias;
                quantitiesToCompare.Add(new Tuple<string, string>(
                    tableAlias + "." + quantity.Value.PropertyName.Bracketize(),
                    SecondaryAlias + quantity.Value.PropertyName));
            }

            propertyNames.AddRange(quantitiesToCompare.Select(x => $"{x.Item1} as [{x.Item2}]"));
            // Numeric non-quantity columns outside the secondary currency metadata get a flag
            // built with UnitDataConstants.TypeScopedColumnIndicator. If the secondary has the
            // column, D is compared with TD; otherwise a NULL value and a 0 flag are emitted.
            propertyNames.AddRange(allColumnCatalogQuantityNumeric
                .Where(x=> !secondaryColumnCatalog.QuantityMetadataWithCurrency.ContainsKey(x.Key))
                .Select(numeric => secondaryColumnCatalog.DataMetadata.ContainsKey(numeric.Key)
                    ? "[{0}{1}] = CASE WHEN D.TypeId IS NOT NULL AND ISNULL(D.[{0}],0) = ISNULL(TD.[{0}],0) THEN 1 ELSE 0 END".Formatter(numeric.Key, UnitDataConstants.TypeScopedColumnIndicator)
                    : "CAST(Null as float) as [{0}], [{0}{1}] = 0".Formatter(numeric.Key, UnitDataConstants.TypeScopedColumnIndicator)));
            var propertySelect = string.Join(", ", propertyNames);

#region Info Data build
            // C.Name comes from the category join written below.
            _stringBuilder.AppendFormat("{0}, C.Name as CategoryName,", propertySelect);
#endregion
            AppendNewLine(Indentation.Same);
            // The takeoff value case and the total cost case follow the property list, separated
            // by the comma appended between them.
            VisitTakeoffQuantityValueCaseForSecondaryInstances(query, _primaryModelVersionColumnCatalog, _secondaryModelVersionColumnCatalog);
            _stringBuilder.Append(",");
            VisitTotalCostCaseForInstances(query, secondaryColumnCatalog);
            AppendNewLine(Indentation.Same);
            _stringBuilder.AppendFormat("FROM [{0}].[Data] as D", secondaryColumnCatalog.Schema);
            AppendNewLine(Indentation.Same);
            // The inner joins drop instances with no Quantity row or no category. The LEFT joins
            // to TD and T keep instances with no type row, leaving the type-scope comparisons to
            // their ISNULL defaults.
            _stringBuilder.AppendFormat("INNER JOIN [{0}].[Quantity] as Q on D.PK = Q.PK", secondaryColumnCatalog.Schema);
            AppendNewLine(Indentation.Same);
            VisitAssemblyCodeJoin(query, "D.");
            _stringBuilder.Append("INNER JOIN dbo.Category as C ON D.CategoryId = C.Id");
            AppendNewLine(Indentation.Same);
            // TD is matched using the unique id provider's TypeKey on D against its DataKey, so
            // the type pairing follows whichever provider the query uses.
            _stringBuilder.AppendFormat("LEFT OUTER JOIN [{0}].[Data] as TD on D.{1} = TD.{2}", secondaryColumnCatalog.Schema, query.UniqueIdProvider.TypeKey, query.UniqueIdProvider.DataKey);
            AppendNewLine(Indentation.Same);
            _stringBuilder.AppendFormat("LEFT OUTER JOIN [{0}].[Quantity] as T on TD.PK = T.PK", secondaryColumnCatalog.Schema);
            AppendNewLine(Indentation.Same);
            // Filtering is appended after every join so that the WHERE text follows the complete
            // FROM clause.
            VisitInstancesWhereClause(query, secondaryColumnCatalog, true);
            VisitGhostFilters(secondaryColumnCatalog, query.TurnOffCurtainWallGhostFilter, false, true, false);

            ExitComment();
            return query;
        }

        /// <summary>
        /// Add INNER JOIN - Instance set clause (CTE and CROSS APPLY approaches), on the base table DATA
        /// </summary>
        /// <param name="query">Query with filters</param>
        /// <param name="columnCatalog">selected columnCatalog from Data</param>
        /// <param name="alias">Inner Instance Set Join table alias</param>
        /// <param name="dataAlias">Base table DATA alias</param>
        /// <returns>Query with Instance set join condition</returns>
        /// <example>
        /// INNER JOIN (```//If we have filters
        /// cte_sel as (SELECT * FROM [1].Data as D Where Width > 50
        /// UNION ALL
        /// SELECT * FROM [1].Data as D Where Height < 60
        /// ) as [sel] on Data.IsType = 0  AND  [sel].PK = Data.PK
        /// </example>
        /// <example>
        /// INNER JOIN (```//If we don't have filters
        /// SELECT * FROM [1].Data as D Where IsType = 0
        /// ) as [sel] on Data.IsType = 0  AND  [sel].PK = Data.PK
        /// </example>
        protected virtual Query VisitInstanceSetJoin(Query query, IModelVersionColumnCatalog columnCatalog, string alias = "sel", string dataAlias = "D")
        {
            // Appends the join text unchanged, which is empty when no instance rules apply.
            _stringBuilder.Append(GetInstancesSetJoinSql(query, columnCatalog, alias, dataAlias));
            return query;
        }

        protected virtual Query VisitInstanceSetSecondaryJoin(Query query, IModelVersionColumnCatalog primaryColumnCatalog, IModelVersionColumnCatalog secondaryColumnCatalog, string alias = "sel", string dataAlias = "D")
        {
            // Appends the secondary variant's text, which is given both catalogs.
            _stringBuilder.Append(GetInstancesSetSecondaryJoinSql(query, primaryColumnCatalog, secondaryColumnCatalog, alias, dataAlias));
            return query;
        }


        /// <summary>
        /// Get INNER JOIN - Instance set clause (CTE and CROSS APPLY approaches).
        /// </summary>
        /// <param name="query">Query with filters</param>
        /// <param name="columnCatalog">selected columnCatalog from Data</param>
        /// <param name="alias">Inner Instance Set Join table alias</param>
        /// <param name="dataAlias">Base table DATA alias</param>
        /// <returns>The SQL string.</returns>
        public static string GetInstancesSetJoinSql(Query query, IModelVersionColumnCatalog columnCatalog, string alias = "sel", string dataAlias = "D")
        {
            // Stays empty when no instance rules apply, so callers can append the result
            // unconditionally.
            var sql = string.Empty;
            // The existence check uses InstanceRules(columnCatalog, true), while the subquery
            // below is built from a separate InstanceRules(columnCatalog, false) call.
            var instanceRules = query.InstanceRules(columnCatalog, true);

            if (instanceRules.Any())
            {
                // Keeps only instance rows (IsType = 0) whose PK appears in the rules subquery,
                // with surrounding newlines to separate it from adjacent SQL. With the defaults
                // this reads "INNER JOIN (...) as sel on D.IsType = 0  AND  sel.PK = D.PK".
                sql = $"\nINNER JOIN {GetInstanceRulesSubquery(columnCatalog, query.InstanceRules(columnCatalog, false), false)} as {alias} on {dataAlias}.IsType = 0  AND  {alias}.PK = {dataAlias}.PK\n";
            }

            return sql;
        }
    }
}
