/*
 * Builds SQL text for a partial query visitor: CASE expressions that pick a takeoff quantity value
 * or a total cost for each row, and WHERE clauses chosen by query type. The instance methods write
 * into the shared _stringBuilder, while the static quantity method writes into a builder and
 * indent depth passed in by the caller; each section sits between EnterComment and ExitComment
 * calls. VisitWhereClause dispatches on QueryType to the details, hierarchy, instance-colour or
 * instance builders. VisitColumnInfoSourceIds writes a full subquery and then reuses
 * VisitHierarchyWhere for its filter. Names embedded in brackets have ']' doubled, and string
 * literals are apostrophe-escaped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assemble.Common.Extensions;
using Assemble.Domain;
using Assemble.Domain.Core;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using MicroOrm.Dapper.Repositories.SqlGenerator;
using System.Text;

namespace Assemble.Data.Readers
{
    public partial class SqlQueryVisitor
    {
        //This only used in merge takeoffs for both secondary and primary quantities
        public static void VisitTakeoffQuantityValueCaseForSecondary(IDictionary<string, string> secondaryQuantityMap,
            IModelVersionColumnCatalog primaryColumnCatalog,
            IModelVersionColumnCatalog secondaryColumnCatalog,
            StringBuilder sb,
            ref int depth,
            bool itemsQueryType)
        {
            
            EnterComment(sb);
            sb.Append(",Secondary_TakeoffQuantityValue = ");
            AppendNewLine(Indentation.Same, sb, ref depth);
            // The outer CASE uses the quantity name assigned on A or PIT when either has one, and
            // COALESCE prefers A over PIT. Only when both are null does it fall to the ELSE
            // branch, which uses B's own TakeoffQuantity.
            sb.Append("CASE WHEN A.TakeoffQuantity is not null OR PIT.TakeoffQuantity is not null THEN ");
            AppendNewLine(Indentation.Inner, sb, ref depth);
            sb.Append("CASE");
            AppendNewLine(Indentation.Inner, sb, ref depth);
            // Count is not read from a column. It yields B.Count for item queries and 1 per row
            // otherwise, and 0 when B.SourceId is null, meaning no secondary row matched.
            sb.AppendFormat(
                $"WHEN COALESCE(A.TakeoffQuantity, PIT.TakeoffQuantity) = 'Count' THEN CASE WHEN B.SourceId is not null THEN {(itemsQueryType ? "B.Count" : "1")} ELSE 0 END ");
            AppendNewLine(Indentation.Same, sb, ref depth);

            //Check the assigned quantity  (From either object)
            foreach (var quantity in primaryColumnCatalog.UtilizedTakeoffQuantityMetadata.Where(x=>x.Key.ToLowerInvariant()!="count"))
            {
                // Adds one WHEN for each utilized non-count quantity, comparing case-insensitively
                // against "count". For example, property Length emits WHEN ... = 'Length' THEN
                // B.[PrimaryAlias_Length]. The literal is apostrophe-escaped and the identifier
                // has ']' doubled.
                sb.AppendFormat("WHEN COALESCE(A.TakeoffQuantity, PIT.TakeoffQuantity) = '{0}' THEN B.[PrimaryAlias_{1}]", quantity.Value.PropertyName.EscapeApostropheForSql(), EscapeBracketedIdentifier(quantity.Value.PropertyName));
                AppendNewLine(Indentation.Same, sb, ref depth);
            }
                
            // The inner CASE has no ELSE, so a quantity name with no WHEN branch evaluates to
            // NULL.
            AppendNewLine(Indentation.Outer, sb, ref depth);
            sb.Append("END");
            AppendNewLine(Indentation.Outer, sb, ref depth);

            //Check the secondary assigned quantity
            sb.Append("ELSE");
            AppendNewLine(Indentation.Inner, sb, ref depth);
            sb.Append("CASE");
            AppendNewLine(Indentation.Inner, sb, ref depth);
            sb.AppendFormat(
                $"WHEN B.TakeoffQuantity = 'Count' THEN CASE WHEN B.SourceId is not null THEN {(itemsQueryType ? "B.Count" : "1")} ELSE 0 END ");
            AppendNewLine(Indentation.Same, sb, ref depth);

            AppendNewLine(Indentation.Same, sb, ref depth);
            // Mirrors the primary loop, but it reads the secondary catalog, compares
            // B.TakeoffQuantity and selects the SecondaryAlias_ columns.
            foreach (var quantity in secondaryColumnCatalog.UtilizedTakeoffQuantityMetadata.Where(x => x.Key.ToLowerInvariant() != "count"))
            {
                sb.AppendFormat("WHEN B.TakeoffQuantity = '{0}' THEN B.[SecondaryAlias_{1}]", quantity.Value.PropertyName.EscapeApostropheForSql(), EscapeBracketedIdentifier(quantity.Value.PropertyName));
                AppendNewLine(Indentation.Same, sb, ref depth);
            }

            AppendNewLine(Indentation.Outer, sb, ref depth);
            sb.Append("END");
            AppendNewLine(Indentation.Outer, sb, ref depth);

            // Closes the outer CASE that was opened before the primary branch.
            sb.Append("END");
            AppendNewLine(Indentation.Same, sb, ref depth);
            ExitComment(sb);
        }

        /// <summary>
        /// Doubles every ']' so the name cannot close a [ ] identifier early: "A]B" becomes "A]]B".
        /// A null name returns null.
        /// </summary>
        private static string EscapeBracketedIdentifier(string name)
        {
            return name?.Replace("]", "]]");
        }

        /// <summary>
        /// (Primary - Secondary) -- this will do the per unit calculation on the secondary quantity
        /// </summary>
        protected virtual Query VisitTotalCostForVariance(Query query, IModelVersionColumnCatalog primaryColumnCatalog, IModelVersionColumnCatalog secondaryColumnCatalog, IDictionary<string, string> secondaryQuantityMap, bool useDifferingPropertyAlias = false) 
        {
            // Emits three columns: the primary total cost taken directly from A, a secondary total
            // cost computed from B's quantity times B.UnitCost, and the primary minus the
            // secondary.
            EnterComment();

            //Default to TotalCost for graph tile = (A.TotalCost - B.TotalCost)
            _stringBuilder.AppendFormat($",[Primary_{Constants.TotalCostPropertyName}] = A.[{Constants.TotalCostPropertyName}] ");
            AppendNewLine();

            //Determine which property value to return for secondary value, which is the TotalCost quantity setting for the secondary B[secondaryMatchingQuantity] value
            var secondaryMatchingQuantityValues = secondaryColumnCatalog.UtilizedTakeoffQuantityMetadata.Where(x => x.Key.ToLowerInvariant() != "count").Select(
                quantity =>
            {
                // Either unit may be null through ?., so a null on one side only counts as a
                // mismatch. On a mismatch, the secondary column is wrapped in the expression from
                // Unit.ConstructConversionExpression before being multiplied by B.UnitCost.
                if (quantity.Value.Unit?.Id != quantity.Value.SourceUnit?.Id)
                {
                    return $"WHEN B.TakeoffQuantity  = '{quantity.Key.EscapeApostropheForSql()}' THEN {Unit.ConstructConversionExpression(quantity.Value.SourceUnit, quantity.Value.Unit,$"B.[SecondaryAlias_{EscapeBracketedIdentifier(quantity.Key)}]")} * B.UnitCost";
                }

                return $"WHEN B.TakeoffQuantity  = '{quantity.Key.EscapeApostropheForSql()}' THEN B.[{SecondaryAlias}{EscapeBracketedIdentifier(quantity.Key)}]*B.UnitCost";
            }).ToList();

            // For Count, the secondary cost is B.UnitCost itself. A TakeoffQuantity with no
            // matching WHEN yields NULL.
            _stringBuilder.AppendFormat($",[Secondary_{Constants.TotalCostPropertyName}] = CASE WHEN B.TakeoffQuantity = 'Count' THEN B.UnitCost ");
            AppendNewLine();
            //Add a WHEN clause for each assigned quantity
            foreach (var secondaryValue in secondaryMatchingQuantityValues)
            {
                _stringBuilder.Append(secondaryValue);
                AppendNewLine();
            }
            _stringBuilder.Append("ELSE NULL END");

            //Add case statement to subtract based on the special B column
            _stringBuilder.AppendFormat($",[{Constants.TotalCostPropertyName}] = ISNULL(A.[{Constants.TotalCostPropertyName}],0) - ISNULL(CASE WHEN B.TakeoffQuantity = 'Count' THEN B.UnitCost ");
            AppendNewLine();
            //Add a WHEN clause for each assigned quantity
            foreach (var secondaryValue in secondaryMatchingQuantityValues)
            {
                _stringBuilder.Append(secondaryValue);
                AppendNewLine();
            }
            _stringBuilder.Append("ELSE NULL END,0)");

            ExitComment();

            return query;
        }
        

        protected virtual Query VisitHierarchyWhere(Query query, IModelVersionColumnCatalog columnCatalog)
        {
            EnterComment();

            // Calls GetWhereClause with a null query and this generator. The WHERE keyword is
            // written only when the result is non-blank, so the output may have no WHERE at all.
            var whereClauseGenerator = query.GetWhereClauseGenerator(columnCatalog);
            string whereClause = GetWhereClause(null, whereClauseGenerator, true);
            if (!string.IsNullOrWhiteSpace(whereClause))
            {
                _stringBuilder.AppendFormat("WHERE {0}", whereClause);
            }

            ExitComment();

            return query;
        }


        protected virtual Query VisitColumnInfoSourceIds(Query query, IModelVersionColumnCatalog columnCatalog)
        {
            EnterComment();

            // Wraps each column name used by the query's filter in a TakeoffFilter to get its
            // table prefix. CategoryName and SourceId are dropped because the subquery selects
            // them itself. Duplicates are removed and each name is bracket-escaped.
            var columnFilters = query.GetWhereClauseGenerator(columnCatalog).ColumnNames
                .Select(columnName => new TakeoffFilter(new FilterRule {Property = columnName, Operator = "is"},
                    columnCatalog.AssemblyCodeCustomColumns, false, columnCatalog.IsQuantity(columnName)))
                .Where(f => f.PropertyName != "CategoryName" && f.PropertyName != "SourceId")
                .Select(filter => $"{filter.TablePrefix}.[{EscapeBracketedIdentifier(filter.PropertyName)}]").Distinct().ToList();
            var select = columnFilters.StringJoin(",");
            // Adds the trailing comma only when columns exist. The select list then reads
            // "D.[X],D.[Y], D.SourceId as SourceId" or just "D.SourceId as SourceId".
            if (columnFilters.Any())
            {
               select += ","; 
            } 


            // Interpolation runs first, so the doubled braces become the AppendFormat placeholders
            // {0}..{3}: the schema, the column list, D.SourceId and SourceId. Merged models also
            // select SourceDocumentId. The outer select returns only SourceId.
            _stringBuilder.AppendFormat($@"
                select {{3}} 
                from 
                    (select {{1}} {{2}} as {{3}}, c.Name as CategoryName{(columnCatalog.IsMergedModel ? ", SourceDocumentId" : string.Empty)}
                    from {{0}}.Data D 
                    inner join {{0}}.Quantity Q 
                        on D.PK = Q.PK
                    inner join Category C
                        on c.Id = D.CategoryId ",columnCatalog.Schema ,select,"D.SourceId" ,"SourceId");

            if (query.AssemblyCodeProjectId.HasValue)
            {
                // When an assembly code project is set, the inner join keeps only rows whose
                // AssemblyCode appears in that pivot table.
                _stringBuilder.AppendFormat($"inner join AssemblyCodePivot.{query.AssemblyCodePivotTableName} asm on asm.Code = D.AssemblyCode");
            }
            
            // Closes the subquery as D, so the hierarchy WHERE below filters on the subquery's
            // column names.
            _stringBuilder.AppendFormat($") D "); 
            VisitHierarchyWhere(query,columnCatalog);
            // This condition begins with "and", so it extends the WHERE that VisitHierarchyWhere
            // writes.
            _stringBuilder.Append(" and SourceId is not null");


            ExitComment();
            return query;
        }

        protected virtual Query VisitWhereClause(Query query, IModelVersionColumnCatalog columnCatalog) 
        {
            // Query types without a dedicated builder fall to the default branch. That branch
            // writes a WHERE only when GetWhereClause returns text, and it adds no EnterComment
            // markers.
            switch (query.QueryType) 
            {
                case QueryType.Details:
                case QueryType.MergedDetails:
                case QueryType.SimpleQuery:
                case QueryType.OldAssemblyCodeTakeoffExplorer:
                case QueryType.LocationList:
                    return VisitDetailsWhereClause(query, columnCatalog);
                case QueryType.Hierarchy:
                    return VisitHierarchyWhere(query, columnCatalog);
                case QueryType.GroupActiveModelColors:
                    return VisitInstancesColorsWhereClause(query, columnCatalog);
                case QueryType.Instances:
                case QueryType.MergedInstances:
                    return VisitInstancesWhereClause(query, columnCatalog);
                default:
                {
                    var whereClause = GetWhereClause(query, columnCatalog);
                    if (!string.IsNullOrWhiteSpace(whereClause)) {
                        _stringBuilder.AppendFormat("WHERE {0}", whereClause);
                    }

                    return query;
                }
            }
        }

        protected virtual Query VisitDetailsWhereClause(Query query, IModelVersionColumnCatalog columnCatalog)
        {
            EnterComment();

            // An Id match takes precedence over type and category. In both branches a WHERE is
            // always written, so any further filter is appended with AND.
            if (query.Id != null)
            {
                _stringBuilder.AppendFormat(
                    "WHERE D.{0} = {1}", Constants.AssembleIdPropertyName, query.IdSqlComparison);
            }
            else
            {
               // Without a TypeId, the filter becomes TypeIsNull = 1. The category condition is
               // added only when the query has a category name.
               _stringBuilder.AppendFormat("WHERE {0}{1}", (query.TypeId != null ? $"D.{Constants.AssembleTypeIdPropertyName} = {query.TypeIdSqlComparison}" : "TypeIsNull = 1"), query.HasCategoryName ? $" AND CategoryName = '{query.CategoryName.EscapeApostropheForSql()}'" : string.Empty); 
            }

            AppendNewLine();
            
            var whereClause = GetWhereClause(query, columnCatalog);
            if (!String.IsNullOrWhiteSpace(whereClause)) {
                _stringBuilder.AppendFormat("AND {0}", whereClause);
            }

            ExitComment();
            return query;
        }
        
        protected virtual Query VisitInstancesColorsWhereClause(Query query, IModelVersionColumnCatalog columnCatalog, bool tableSpecific = false) {
            EnterComment();

            AppendNewLine();
            
            string specificTableWhereClause;
            // A table-specific query delegates to GetSpecificTablesWhereClause with the AC alias.
            // Otherwise CategorySystemsFilter, the generator's clause and the group's clause are
            // joined with AND, and blank generator or group clauses are skipped. With filter F,
            // generator W and group G, the result is "F AND W AND G".
            if (tableSpecific) {
                specificTableWhereClause = GetSpecificTablesWhereClause(query, columnCatalog, "AC");
            } else {
                var whereClauseGenerator = query.GetWhereClauseGenerator(columnCatalog);
                string optionalFilter = CategorySystemsFilter;

                string combinedWhereClause = string.IsNullOrWhiteSpace(whereClauseGenerator.WhereClause)
                    ? optionalFilter
                    : string.Join(" AND ", optionalFilter, whereClauseGenerator.WhereClause);

                string groupWhereClause = query.GroupSpecification?.WhereClause;

                specificTableWhereClause = string.IsNullOrWhiteSpace(groupWhereClause)
                    ? combinedWhereClause
                    : string.Join(" AND ", combinedWhereClause, groupWhereClause);
            }

            if (!string.IsNullOrWhiteSpace(specificTableWhereClause)) {
                _stringBuilder.AppendFormat("WHERE {0}", specificTableWhereClause);
            }                

            ExitComment();
            return query;
        }

        protected virtual Query VisitInstancesWhereClause(Query query, IModelVersionColumnCatalog columnCatalog, bool tableSpecific = false) {
            EnterComment();

            // A table-specific query works on the base tables, so columns get the D. prefix and
            // the category comes from C.Name. Otherwise the unprefixed column names are used.
            var dataAlias = tableSpecific ? "D." : string.Empty;
            var categoryColumn = tableSpecific ? "C.Name" : "CategoryName";

            // Records whether a WHERE keyword has been written yet, so the later filter starts
            // with WHERE or with AND.
            bool whereMissing;
            if (query.Id != null) {
                whereMissing = false;
                _stringBuilder.AppendFormat("WHERE {1}{2} = {0}", query.IdSqlComparison, dataAlias, Constants.AssembleIdPropertyName);
            } else {
                if (query.TypeId != null || query.HasCategoryName) {
                    whereMissing = false;

                    // The type column comes from UniqueIdProvider.TypeKey when the query is
                    // table-specific. When TypeIsNull is set, the comparison is replaced by "is
                    // null".
                    string typeKey = tableSpecific ? query.UniqueIdProvider.TypeKey : Constants.AssembleTypeIdPropertyName;
                    string typeMatch = !query.TypeIsNull ? $"{dataAlias}{typeKey} = {query.TypeIdSqlComparison}" : $"{dataAlias}{typeKey} is null";
                    string categoryFilter = query.HasCategoryName ? $" AND {categoryColumn} = N'{query.CategoryName.EscapeApostropheForSql()}'" : string.Empty;

                    // Puts IsType = 0 ahead of the type match. The category is compared as an N''
                    // Unicode literal.
                    _stringBuilder.AppendFormat("WHERE {2}IsType = 0 AND {0}{1}", typeMatch, categoryFilter, dataAlias);
                } else {
                    whereMissing = true;
                }
            }

            AppendNewLine();

            string specificTableWhereClause;
            // Combines the clauses the same way as VisitInstancesColorsWhereClause does: the
            // AC-aliased clause for table-specific queries, otherwise the filter, generator and
            // group clauses joined with AND.
            if (tableSpecific) {
                specificTableWhereClause = GetSpecificTablesWhereClause(query, columnCatalog, "AC");
            } else {
                var whereClauseGenerator = query.GetWhereClauseGenerator(columnCatalog);
                string optionalFilter = CategorySystemsFilter;

                string combinedWhereClause = string.IsNullOrWhiteSpace(whereClauseGenerator.WhereClause)
                    ? optionalFilter
                    : string.Join(" AND ", optionalFilter, whereClauseGenerator.WhereClause);

                string groupWhereClause = query.GroupSpecification?.WhereClause;

                specificTableWhereClause = string.IsNullOrWhiteSpace(groupWhereClause)
                    ? combinedWhereClause
                    : string.Join(" AND ", combinedWhereClause, groupWhereClause);
            }

            if (!string.IsNullOrWhiteSpace(specificTableWhereClause)) {
                // Example: with no Id, TypeId or category, whereMissing is true, so the output is
                // "WHERE F AND W". With an Id set, it becomes "WHERE D.<id> = ... AND F AND W" in
                // table-specific form.
                _stringBuilder.AppendFormat("{0} {1}", whereMissing ? "WHERE" : "AND", specificTableWhereClause);
            }


            ExitComment();
            return query;
        }

    
    }
}
