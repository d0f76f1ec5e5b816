/*
 * Generates T-SQL for a hierarchy variance report that compares model versions.
 * VisitHierarchyVariance writes one batch. It fills a temp table of per-type takeoff quantities,
 * opens a WITH chain of an optional data-tree CTE plus one joined-instances CTE per comparison
 * pair, and unions those pairs into an instances CTE. It then adds the variance groups, selects
 * from groups with a corrected grouping level, and drops the temp table. The other methods each
 * emit one piece of SQL into the shared _stringBuilder: a temp-table insert, the select list for
 * grouped rows, or the instance subquery for a secondary version. Text is appended strictly in
 * call order, so each emitter relies on the separators left by whatever was written before it.
 */
using System.Collections.Generic;
using System.Linq;
using Assemble.Common.Core.Extensions;
using Assemble.Domain;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;

namespace Assemble.Data.Readers;

public partial class SqlQueryVisitor
{
    /// <summary>
    /// Add insert statement for takeoff types.
    /// </summary>
    private void AddTakeoffTypeInserts(IModelVersionColumnCatalog columnCatalog)
    {
        // Without a UniqueTypeId column in the catalog, a literal NULL is selected in its place,
        // and a literal needs no GROUP BY entry.
        var includeUniqueTypeId = false;
        var uniqueTypeIdCol = "NULL";
        if (columnCatalog.MetadataDictionary.ContainsKey("UniqueTypeId"))
        {
            uniqueTypeIdCol = "UniqueTypeId";
            includeUniqueTypeId = true;
        }

        // For each category and type, over instance rows only, the quantity is kept only when
        // every instance agrees. Quantities 5, 5, 5 give 5, while 5 and 7 give NULL because Max
        // differs from Min.
        _stringBuilder.AppendLine($@"INSERT INTO #{VARIANCE_TYPE_TAKEOFFS_TEMP_TABLE_NAME}
SELECT {columnCatalog.ModelVersionId} as VersionId
       ,CASE WHEN Max(TakeoffQuantity) = Min(TakeoffQuantity) THEN Max(TakeoffQuantity) ELSE NULL END as TakeoffQuantity
       ,TypeId, CategoryId,{uniqueTypeIdCol} as UniqueTypeId
FROM [ModelVersion{columnCatalog.ModelVersionId}].[Data] as D
WHERE D.IsType = 0
GROUP BY CategoryId, TypeId");

        // The GROUP BY clause ends the text above, so this line extends it. A real UniqueTypeId
        // column must be grouped before it can be selected alongside the aggregates.
        if (includeUniqueTypeId)
        {
            _stringBuilder.AppendLine(",UniqueTypeId");
        }
    }

    protected virtual Query VisitHierarchyVariance(Query query)
    {
        EnterComment();

        var numGroupByColumns = query.GroupSpecification?.GroupByFieldsAndValues.Count ?? 0;

        var typePropsToInclude = GetTypeComparisonProperties(query).ToList();
        List<string> comparisonSelects = new List<string>();

        //generate temp table to hold types that have the same quantity in the data and type rows
        CreateAndPopulateTypeTakeoffLookup();

        //Add comma separated cte's for each comparison pair
        this._stringBuilder.Append(";with");

        // The ';with' just written ends any earlier statement, as T-SQL requires before a CTE.
        // VisitDataTreeCte reports whether it wrote a CTE, and that flag decides whether the first
        // comparison CTE needs a leading comma.
        var requiresComma = VisitDataTreeCte(query, _comparisonVersionPairs.Select(x => x.PrimaryVersionColumnCatalog), false);

        // Each comparison pair gets its own filtered CTE, named by its CteSuffix, and a SELECT of
        // that CTE is queued for the union below.
        foreach (var item in _comparisonVersionPairs)
        {
            AppendNewLine();
            if (!requiresComma)
            {
                requiresComma = true;
            }
            else
            {
                _stringBuilder.Append(",");
            }

            VisitJoinedInstancesCte(query, item);
            comparisonSelects.Add("SELECT * FROM Filtered_Joined_Instances_" + item.CteSuffix);
        }

        AppendNewLine();
        // The instances CTE stacks every pair's rows with UNION ALL, so identical rows coming from
        // different pairs are all kept.
        this._stringBuilder.Append(",instances as (");
        AppendNewLine(Indentation.Inner);
        AppendNewLine();
        this._stringBuilder.Append(string.Join("\nUNION ALL\n", comparisonSelects));
        this._stringBuilder.Append(")");
        AppendNewLine(Indentation.Outer);
        AppendNewLine();

        // The select-list size sets both the grouping level that is dropped and the point above
        // which levels are shifted down.
        var numPropsInSelect = query.GroupSpecification.SelectList.Count();

        VisitVarianceGroups(query, typePropsToInclude);

        // Worked example: with 3 select columns the format values are 2 and 3. Rows at
        // GroupingLevelInterim 3 are removed, level 4 becomes 3 to close the gap, and levels 0 to
        // 2 pass through unchanged.
        this._stringBuilder
            .AppendFormat(
                @"select *
,CASE
	 WHEN GroupingLevelInterim > {0} THEN GroupingLevelInterim - 1 ELSE GroupingLevelInterim END as GroupingLevel
FROM groups 
WHERE GroupingLevelInterim != {1}", numPropsInSelect - 1, numPropsInSelect);
        AppendNewLine();
        // The temp table is dropped only after the final select, which reads it through the CTEs,
        // has been written.
        _stringBuilder.AppendLine(DropTempTable(VARIANCE_TYPE_TAKEOFFS_TEMP_TABLE_NAME));

        _stringBuilder.AppendLine();

        ExitComment();
        return query;

    }

    protected virtual Query VisitHierarchyVarianceSelect(Query query, IModelVersionColumnCatalog columnCatalog)
    {
        EnterComment();

        AppendNewLine();
        _stringBuilder.Append("SELECT");

        AppendNewLine();

        // The version id and name come from the _secondaryModelVersionColumnCatalog field, not the
        // columnCatalog parameter. The name is apostrophe-escaped because it sits inside an N''
        // string literal.
        _stringBuilder.AppendFormat("{0} as ModelVersionId, N'{1}' as {2},",
                                    _secondaryModelVersionColumnCatalog.ModelVersionId,
            _secondaryModelVersionColumnCatalog.ModelName.EscapeApostropheForSql(),
                                    Constants.AssembleModelNameProperty);

        AppendNewLine();

        if (ShouldHaveHandle(query))
        {
            _stringBuilder.Append("Handle as Handle,");
            AppendNewLine();
        }

        _stringBuilder.AppendFormat("{0},", Constants.AssembleIdPropertyName);

        AppendNewLine();

        _stringBuilder.AppendFormat("{0},", Constants.AssembleTypeIdPropertyName);

        AppendNewLine();

        // UniqueId is emitted only when the catalog's data metadata has it, so the list adapts to
        // each version's schema.
        if (columnCatalog.DataMetadata.ContainsKey("UniqueId"))
        {
            _stringBuilder.Append("UniqueId,");
            AppendNewLine();
        }

        // SourceId and TypeId are cast to bigint so that every version yields the same column
        // type.
        _stringBuilder.Append("CAST(SourceId as bigint) as SourceId,");
        AppendNewLine();

        _stringBuilder.Append("CAST(TypeId as bigint) as TypeId,");
        AppendNewLine();

        _stringBuilder.Append("TakeoffQuantity,");
        AppendNewLine();

        _stringBuilder.Append("CategoryName,");
        AppendNewLine();

        _stringBuilder.Append("FamilyName,");
        AppendNewLine();

        _stringBuilder.Append("TypeName,");
        AppendNewLine();

        _stringBuilder.Append("CategoryId,");
        AppendNewLine();

        _stringBuilder.Append("UnitCost,");
        AppendNewLine();

        // The [x] = [x] form is T-SQL alias-equals syntax, selecting the total-cost column under
        // its own name.
        _stringBuilder.AppendFormat("[{0}] = [{0}],", Constants.TotalCostPropertyName);
        AppendNewLine();

        // This column carries no trailing comma, so the additional columns appended below begin
        // with their own comma.
        _stringBuilder.Append("TakeoffQuantityValue");
        AppendNewLine();

        VisitHierarchyGroupBySelect(query, string.Empty, false);

        AppendNewLine();

        // UnitCost and TotalCost are already written above, and Count is filtered out as well.
        // Names not found in the catalog metadata are skipped. The inner Any check handles the
        // case where this filtering leaves nothing to append.
        if (query.AdditionalColumns.Any(x => x != Constants.TotalCostPropertyName))
        {
            var additionalColumnPropertyMetadatas = query.AdditionalColumns
            .Where(
                p =>
                    p != "Count" &&
                    p != "UnitCost" && p != Constants.TotalCostPropertyName)
            .Select(
                property =>
                    columnCatalog.Metadata.FirstOrDefault(
                        x =>
                            x.PropertyName == property))
        .Where(pm => pm != null)
        .Select(pm => $"[{pm.PropertyName}]").ToList();

            if (additionalColumnPropertyMetadatas.Any())
            {
                _stringBuilder.AppendFormat(",{0}",
                    string.Join(", ", additionalColumnPropertyMetadatas));
            }
        }

        ExitComment();

        return query;
    }

    protected virtual Query VisitHierarchyVarianceSecondarySubquery(Query query, IModelVersionColumnCatalog primaryColumnCatalog, IModelVersionColumnCatalog secondaryColumnCatalog)
    {
        EnterComment();

        AppendNewLine();
        _stringBuilder.Append("SELECT");

        AppendNewLine();

        _stringBuilder.AppendFormat("{0} as ModelVersionId, N'{1}' as {2},",
                                    secondaryColumnCatalog.ModelVersionId,
            secondaryColumnCatalog.ModelName.EscapeApostropheForSql(),
                                    Constants.AssembleModelNameProperty);

        AppendNewLine();

        // The row id is built by the query's UniqueIdProvider from the D alias and the secondary
        // version id.
        _stringBuilder.AppendFormat("{0} as {1},",
                query.UniqueIdProvider.Id("D", secondaryColumnCatalog.ModelVersionId),
                                                Constants.AssembleIdPropertyName);

        AppendNewLine();

        // When the instance has no type key, the type id becomes the negated category Id, so
        // category 12 gives -12. Typeless instances therefore share one placeholder type per
        // category.
        _stringBuilder.AppendFormat("CASE WHEN D.{3} is NULL THEN CAST(-C.Id as {0}) ELSE {1} END as {2},",
                                    query.UniqueIdProvider.SqlType,
                                    query.UniqueIdProvider.TypeId("D"),
                                    Constants.AssembleTypeIdPropertyName,
                                    query.UniqueIdProvider.TypeKey);

        // TypeId uses the same negated-category fallback, keyed on D.TypeId being NULL.
        _stringBuilder.Append("CASE WHEN D.TypeId is NULL THEN -C.Id ELSE CAST(D.TypeId as bigint) END as TypeId,");
        AppendNewLine();

        if (secondaryColumnCatalog.DataMetadata.ContainsKey("UniqueId"))
        {
            _stringBuilder.Append("T.UniqueId as UniqueTypeId,");
            AppendNewLine();
        }

        _stringBuilder.Append("C.Name as CategoryName,");
        AppendNewLine();

        VisitAssemblyCodeSelect(query, secondaryColumnCatalog, "D.", true);
        VisitDataTreeCodeSelect(query, secondaryColumnCatalog, "D.", true);

        AddFakeColumnsForMissingGroupByProperties(query, secondaryColumnCatalog);

        var validGroupByProps = secondaryColumnCatalog.GetStringColumnMetadata();

        AppendNewLine();

        // Candidate column names are lowercased here and catalog keys are lowercased before
        // matching, so matching is case-insensitive. Group-by fields count only if they are string
        // columns of the secondary catalog. Where-clause columns come from the primary catalog's
        // generator. Names emitted separately or computed elsewhere are excluded.
        var propsToInclude = new[]
            {
                "sourceid",
                "categoryname",
                "takeoffquantity",
                "typename",
                "familyname",
                "istype",
                "categoryid",
                "uniqueid",
                "sourcedocumentid",
                "handle",
                "externalid"
            }.Concat(query.GroupSpecification.GroupByFieldsAndValues.Where(x => validGroupByProps.ContainsKey(x.Item1)).Select(x => x.Item1.ToLowerInvariant()))
            .Concat(query.AdditionalColumns.Select(x => x.ToLowerInvariant()))
            .Concat(query.GetWhereClauseGenerator(primaryColumnCatalog).ColumnNames.Select(x => x.ToLowerInvariant()))
            .Where(p =>
                p != "typeid" &&
                p != Constants.AssembleModelNameProperty.ToLowerInvariant() &&
                p != "count" &&
                p != "unitcost" &&
                p != Constants.TotalCostPropertyName.ToLowerInvariant())
            .ToList();

        var missingGroupByColumns = GetSecondaryQuantitiesMatchingPrimaryDisplay(query, primaryColumnCatalog, secondaryColumnCatalog);

        missingGroupByColumns = missingGroupByColumns.Concat(secondaryColumnCatalog.QuantityMetadataWithCurrency.Where(x => propsToInclude.Contains(x.Key.ToLowerInvariant())).Select(x => string.Format("{0}.[{1}] as [{1}]", x.Value.TableAlias, x.Value.PropertyName)));

        // Data columns are read from D under their own names and then joined with the quantity
        // columns. Distinct is applied only to the quantity part.
        var columns = string.Join(", ", (secondaryColumnCatalog.DataMetadata.Where(x => propsToInclude.Contains(x.Key.ToLowerInvariant())).Select(x => string.Format("D.[{0}] as [{0}]", x.Value.PropertyName)).Concat(missingGroupByColumns.Distinct())));

        this._stringBuilder.Append(columns);

        AppendNewLine();

        if (query.AdditionalColumns.Any(x => x != Constants.TotalCostPropertyName))
        {
            // Type-level values are read from TQ for quantity properties and from T otherwise. The
            // Type_ prefix keeps them apart from same-named instance columns. Unlike the grouped
            // select, UnitCost is not excluded here.
            var additionalColumnPropertyMetadatas = query.AdditionalColumns
            .Where(
                p =>
                    p != "Count" &&
                    p != Constants.TotalCostPropertyName)
            .Select(
                property =>
                    secondaryColumnCatalog.Metadata.FirstOrDefault(
                        x =>
                            x.PropertyName == property))
            .Where(pm => pm != null)
            .Select(pm => $"{(pm.IsQuantity ? "TQ" : "T")}.[{pm.PropertyName}] as [Type_{pm.PropertyName}]").ToList();
            if (additionalColumnPropertyMetadatas.Any())
            {
                _stringBuilder.AppendFormat(",{0}",
                    string.Join(", ", additionalColumnPropertyMetadatas));
            }
        }

        _stringBuilder.Append(",");
        VisitTotalCostCaseForInstances(query, secondaryColumnCatalog);

        AppendNewLine();

        _stringBuilder.AppendFormat("FROM [{0}].[Data] as D", secondaryColumnCatalog.Schema);

        AppendNewLine();

        _stringBuilder.AppendFormat("INNER JOIN {0}.[Quantity] as Q on D.PK = Q.PK", secondaryColumnCatalog.Schema);

        AppendNewLine();

        // This inner join drops instances whose category is referenced, or whose category is
        // absent from dbo.Category.
        _stringBuilder.Append("INNER JOIN dbo.Category as C ON C.IsReferenced = 0 AND D.CategoryId = C.Id");

        VisitDataTreeCodeJoin(query, secondaryColumnCatalog, "D.");

        AppendNewLine();

        // The left join keeps instances with no matching type row in the same category, leaving
        // their T and TQ columns NULL.
        _stringBuilder.AppendFormat(
            "LEFT OUTER JOIN [{0}].[Data] as T on T.IsType = 1 AND T.{1} = D.{2} and T.CategoryId = D.CategoryId",
            secondaryColumnCatalog.Schema, query.UniqueIdProvider.DataKey, query.UniqueIdProvider.TypeKey);

        AppendNewLine();

        _stringBuilder.AppendFormat("LEFT OUTER JOIN [{0}].[Quantity] as TQ on TQ.PK = T.PK",
                                        secondaryColumnCatalog.Schema);

        AppendNewLine();

        VisitAssemblyCodeJoin(query, "D.");

        // Only instance rows are kept. The trailing space and includeLeadingAnd let the ghost
        // filters add further AND conditions to this WHERE clause.
        _stringBuilder.Append("WHERE D.IsType = 0 ");
        AppendNewLine();

        VisitGhostFilters(secondaryColumnCatalog, query.TurnOffCurtainWallGhostFilter, false, includeLeadingAnd: true);

        ExitComment();

        return query;
    }
}
