using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Assemble.Common.Core.Extensions;
using Assemble.Domain;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;

namespace Assemble.Data.Readers
{
    /// <summary>
    /// Takes a query object and converts it into a T-SQL query (for takeoff)
    /// </summary>
    public partial class SqlQueryVisitor
    {
        /// <summary>
        /// Primary instances (in variance query)
        /// </summary>
        protected virtual void VisitPrimaryInstances(Query query, ColumnCatalogPair mvPair, string whereClause)
        {
            EnterComment();

            // The CTE names carry the model version id so that primary and secondary CTEs from
            // different versions do not clash in one WITH list.
            var mvcc = mvPair.PrimaryVersionColumnCatalog;
            var comparisonProperties = mvPair.ComparisonProperties;

            _stringBuilder.AppendFormat("Primary_Instances_{0}", mvcc.ModelVersionId);
            AppendNewLine();
            _stringBuilder.Append("AS (");
            AppendNewLine(Indentation.Inner);

            VisitDenormalizedInstances(query, mvcc, false, false, true);
            AppendNewLine(Indentation.Outer);
            _stringBuilder.Append(")");

            AppendNewLine();
            // The leading comma assumes this CTE follows an earlier one in the same WITH list;
            // here it follows Primary_Instances.
            _stringBuilder.AppendFormat(",Filtered_Primary_Instances_{0}", mvcc.ModelVersionId);
            AppendNewLine();
            _stringBuilder.Append("AS (");
            AppendNewLine(Indentation.Inner);
            _stringBuilder.Append("SELECT D.*");
            AppendNewLine();
            _stringBuilder.AppendFormat("FROM Primary_Instances_{0} D", mvcc.ModelVersionId);
            AppendNewLine();

            // A blank filter leaves the filtered CTE as a plain copy of the unfiltered one.
            if (!string.IsNullOrWhiteSpace(whereClause))
            {
                _stringBuilder.AppendFormat("WHERE {0}", whereClause);
            }
            AppendNewLine(Indentation.Outer);
            _stringBuilder.Append(")");
            AppendNewLine();

            ExitComment();
        }

        /// <summary>
        /// Secondary instances (in variance query)
        /// </summary>
        protected virtual void VisitSecondaryInstances(Query query, ColumnCatalogPair pair, string whereClause)
        {
            EnterComment();

            var primaryMVInfo = pair.PrimaryVersionColumnCatalog;
            var secondaryMVInfo = pair.SecondaryVersionColumnCatalog;

            // The leading comma means this must come after VisitPrimaryInstances in the same WITH
            // list.
            _stringBuilder.AppendFormat(",Secondary_Instances_{0}", secondaryMVInfo.ModelVersionId);
            AppendNewLine();
            _stringBuilder.Append("AS (");
            AppendNewLine(Indentation.Inner);

            VisitHierarchyVarianceSecondarySubquery(query, primaryMVInfo, secondaryMVInfo);

            AppendNewLine(Indentation.Outer);
            _stringBuilder.Append(")");

            // No newline comes after the closing parenthesis above, so this comma directly follows
            // ")".
            _stringBuilder.AppendFormat(",Filtered_Secondary_Instances_{0}", secondaryMVInfo.ModelVersionId);
            AppendNewLine();
            _stringBuilder.Append("AS (");
            AppendNewLine(Indentation.Inner);
            // AppendLine followed by AppendNewLine puts an empty line after SELECT, which the SQL
            // accepts.
            _stringBuilder.AppendLine("SELECT D.*");
            AppendNewLine();
            _stringBuilder.AppendFormat("FROM Secondary_Instances_{0} as D ", secondaryMVInfo.ModelVersionId);
            AppendNewLine();

            if (!string.IsNullOrWhiteSpace(whereClause))
            {
                _stringBuilder.AppendFormat("WHERE {0}", whereClause);
            }
            AppendNewLine(Indentation.Outer);
            _stringBuilder.Append(")");
            AppendNewLine();

            ExitComment();
        }

        /// <summary>
        /// Collection of property names whose variances to report for each type
        /// </summary>
        /// <param name="query">Query definition</param>
        /// <returns></returns>
        protected virtual IEnumerable<string> GetTypeComparisonProperties(Query query)
        {
            // Distinct is applied because several version pairs can share the same type property.
            var typeComparisonPropertyColumns = _comparisonVersionPairs
                .Select(x => x.ComparisonProperties.TypeProperty)
                .Distinct()
                .ToList();

            // Type id columns, additional columns and the group select list are already in the
            // output, so they are left out to avoid duplicate select columns.
            var alreadyIncluded = new List<string>() { Constants.AssembleTypeIdPropertyName, "TypeId" }
                .Union(query.AdditionalColumns)
                .Union(query.GroupSpecification.SelectList)
                .ToList();

            return typeComparisonPropertyColumns.Where(typeComparisonProperty => !alreadyIncluded.Contains(typeComparisonProperty));
        }

        /// <summary>
        /// Tree hierarchy query
        /// </summary>
        /// <param name="query">Query definition</param>
        /// <returns></returns>
        protected virtual Query VisitTreeHierarchy(Query query)
        {
            EnterComment();

            var columnCatalog = _primaryModelVersionColumnCatalog;
            // The leading semicolon ends any statement before it, which T-SQL requires before a
            // WITH clause.
            _stringBuilder.Append(";with");
            AppendNewLine();
            _stringBuilder.AppendFormat("cte{0} as (", columnCatalog.ModelVersionId);
            AppendNewLine(Indentation.Inner);
            _stringBuilder.Append("SELECT");
            AppendNewLine();
            _stringBuilder.AppendFormat("{0} as ModelVersionId, N'{1}' as {2},",
                columnCatalog.ModelVersionId,
                columnCatalog.ModelName.EscapeApostropheForSql(),
                Constants.AssembleModelNameProperty);
            AppendNewLine();
            _stringBuilder.AppendFormat("D.[{0}] as {0},", Constants.AssembleTypeIdPropertyName);
            AppendNewLine();

            // With MergedAssembleIdProvider the merged type id itself is output as TypeId.
            // Otherwise Max(D.TypeId) picks one value per rollup group, and the CASE gives NULL on
            // the subtotal rows where the type id is rolled up.
            if (query.UniqueIdProvider is MergedAssembleIdProvider)
            {
                _stringBuilder.AppendFormat("D.{0} as TypeId,", Constants.AssembleTypeIdPropertyName);
            }
            else
            {
                _stringBuilder.AppendFormat("CASE WHEN D.{0} IS NULL THEN NULL ELSE Max(D.TypeId) END as TypeId,", Constants.AssembleTypeIdPropertyName);
            }

            AppendNewLine();
            _stringBuilder.Append("Count(*) as Count,");
            AppendNewLine();

            // Coerce the FamilyName and TypeName (if MV columns are null) to another
            // property eg "Category NO TYPE ASSIGNED"
            VisitConsistencyValueDefinition(query, "CategoryName", true, true, "D.");
            VisitConsistencyValueDefinition(query, "FamilyName", true, true, "D.");
            VisitConsistencyValueDefinition(query, "TypeName", true, true, "D.");

            // Select for the optional grouping columns (for advanced filters)
            VisitAssemblyCodeAggregateSelect(query, "D.", false, true);
            VisitHierarchyGroupBySelect(query, "D.");

            AppendNewLine();
            VisitHierarchyGroupingDescription(query);
            AppendNewLine(Indentation.Outer);
            AppendNewLine();

            _stringBuilder.Append("FROM");
            AppendNewLine(Indentation.Inner);

            VisitDenormalizedInstances(query, columnCatalog, false, true, false);
            AppendNewLine(Indentation.Outer);
            AppendNewLine();

            VisitWhereClause(query, columnCatalog);

            AppendNewLine();

            // Create the GROUP BY ROLLUP() over the optional grouping columns (with source table alias), or over
            // 'CategoryName' (w/out source table alias) when there are none, followed by typeid (from instances table alias)
            var rollupBuilder = "CategoryName, ";
            if (query.GroupSpecification != null)
            {
                var optionalGroupingColumns = query.GroupSpecification.GroupByClauseWithAlias;
                // A blank GroupByClauseWithAlias falls back to CategoryName. Unlike the
                // D.-prefixed type id, CategoryName carries no table alias.
                if (!string.IsNullOrWhiteSpace(optionalGroupingColumns))
                    rollupBuilder = optionalGroupingColumns + ", ";
            }

            _stringBuilder.AppendFormat("GROUP BY Rollup({0} D.{1})", rollupBuilder, Constants.AssembleTypeIdPropertyName);
            AppendNewLine();

            AppendNewLine(Indentation.Outer);
            _stringBuilder.Append(")");
            AppendNewLine();

            AppendNewLine();
            _stringBuilder.AppendFormat("select * from cte{0}", columnCatalog.ModelVersionId);
            AppendNewLine();
            // The binary collation gives a fixed, case-sensitive code-point order, so the order
            // does not depend on the database's default collation.
            _stringBuilder.Append("order by CategoryName, FamilyName, TypeName COLLATE Latin1_General_bin");

            ExitComment();

            return query;
        }


        protected virtual Query VisitInstances(Query query)
        {
            // Comparison queries build a variance over two versions; otherwise only the primary
            // version's instances are listed.
            return query.IsComparison
                ? VisitInstancesVariance(query)
                : VisitInstancesSingle(query, _primaryModelVersionColumnCatalog);
        }

        /// <summary>
        /// Denormalized instances (all properties)
        /// </summary>
        /// <param name="query">Query definition</param>
        protected virtual Query VisitInstancesSingle(Query query, IModelVersionColumnCatalog columnCatalog)
        {
            EnterComment();

            VisitDataTreeCte(query, new List<IModelVersionColumnCatalog> { columnCatalog });

            _stringBuilder.AppendLine("SELECT * FROM  (");
            AppendNewLine(Indentation.Inner);
            // Distinct with a constant Count of 1 collapses rows duplicated by the joins, so each
            // instance counts once.
            _stringBuilder.AppendFormat("SELECT Distinct 1 as Count, {0} as {1},  " +
                                        "D.TypeId as TypeId, {2} as {3}, N'{4}' as {5}, {6} as ModelVersionId, D.SourceId as InstanceId, N'{7}' as ModelVersionDataSource,",
                query.UniqueIdProvider.Id("D", columnCatalog.ModelVersionId),
                Constants.AssembleIdPropertyName,
                columnCatalog.UniqueIdProvider.TypeId("D"),
                Constants.AssembleTypeIdPropertyName,
                columnCatalog.ModelName.EscapeApostropheForSql(),
                Constants.AssembleModelNameProperty,
                columnCatalog.ModelVersionId,
                columnCatalog.Datasource.ToString().EscapeApostropheForSql());
                AppendNewLine();

            // UniqueId, ExternalId and SourceDocumentId are selected only when the version's data
            // metadata has them, since not every schema holds these columns.
            if (columnCatalog.DataMetadata.ContainsKey("UniqueId"))
            {
                _stringBuilder.Append("D.UniqueId, TD.UniqueId as UniqueTypeId,");
                AppendNewLine();
            }

            if (!query.AdditionalColumns.Contains("ExternalId", StringComparer.OrdinalIgnoreCase) && columnCatalog.DataMetadata.ContainsKey("ExternalId"))
            {
                _stringBuilder.Append("D.ExternalId,");
                AppendNewLine();
            }

            if (columnCatalog.DataMetadata.ContainsKey("SourceDocumentId"))
            {
                _stringBuilder.Append("D.SourceDocumentId,");
                AppendNewLine();
            }

            // Get metadata with no downstream dates since we can't handle them in the CTE yet
            // Downstream people will need to convert the values to dates as needed for comparison and CastControlValue
            _stringBuilder.AppendFormat("{0}, C.Name as CategoryName,",
                GetInstancesSelect(query, columnCatalog));
            AppendNewLine();

            // Make HostCategoryName available (used by IdProvider for uniqueness) if not an output column otherwise.
            if (!query.AdditionalColumns.Contains("HostCategoryName") && columnCatalog.DataMetadata.ContainsKey("HostCategoryName"))
            {
                _stringBuilder.Append("D.HostCategoryName as HostCategoryName,");
                AppendNewLine();
            }

            AppendNewLine();

            // Output takeoffquantity and do a CASE statement to blank the value if the type values do not match
            VisitTakeoffQuantityValueCaseForInstances(query, columnCatalog);

            // This comma separates the takeoff quantity CASE from the selects that follow, so that
            // CASE must always emit a column.
            _stringBuilder.Append(",");
            VisitAssemblyCodeSelect(query, columnCatalog, "D.");

            VisitDataTreeCodeSelect(query, columnCatalog, "D.", true);

            AddFakeColumnsForMissingGroupByProperties(query, columnCatalog);

            VisitColorOverridesSelect(query, columnCatalog, "CO.");

            VisitTotalCostCaseForInstances(query, columnCatalog);

            AppendNewLine();
            _stringBuilder.AppendFormat("FROM [{0}].[Data] as D", columnCatalog.Schema);

            AppendNewLine();
            _stringBuilder.AppendFormat("INNER JOIN [{0}].[Quantity] as Q on D.PK = Q.PK", columnCatalog.Schema);

            VisitAssemblyCodeJoin(query, "D.");
            AppendNewLine();

            VisitColorOverridesJoin(query, columnCatalog, "IC.");
            AppendNewLine();

            _stringBuilder.Append("INNER JOIN dbo.Category as C ON D.CategoryId = C.Id");
            AppendNewLine();

            VisitDataTreeCodeJoin(query, columnCatalog, "D.");

            // The type row is found in the same Data table by matching the instance's type key to
            // the type's data key within the same category. It is a LEFT join, so instances
            // without a type are kept with null TD and T values.
            _stringBuilder.AppendFormat("LEFT OUTER JOIN [{0}].[Data] as TD on TD.{1} = D.{2} and TD.CategoryId = D.CategoryId",
                columnCatalog.Schema,
                columnCatalog.UniqueIdProvider.DataKey,
                columnCatalog.UniqueIdProvider.TypeKey);

            AppendNewLine();
            _stringBuilder.AppendFormat("LEFT OUTER JOIN [{0}].[Quantity] as T on TD.PK = T.PK ", columnCatalog.Schema);

            // Ghost filters
            AppendNewLine();
            VisitGhostFilters(columnCatalog, query.TurnOffCurtainWallGhostFilter, false, false, true);

            AppendNewLine();
            // Outer WHERE filters apply to the aliased columns of subquery "a", so they can refer
            // to computed output names.
            _stringBuilder.AppendLine(") as a"); // Close the subquery
            VisitWhereClause(query, columnCatalog);

            ExitComment();

            return query;
        }

        /// <summary>
        /// Returns a SELECT clause for instances
        /// </summary>
        /// <param name="query">Query object</param>
        /// <param name="columnCatalog">Column catalog for model version</param>
        /// <param name="dataColumnPrefix">Alias for the DATA table where clause is used</param>
        private static string GetInstancesSelect(Query query, IModelVersionColumnCatalog columnCatalog, string dataColumnPrefix = "D")
        {
            /// <summary>
            /// Restricted set of BASIC columns that must be output from the instances query
            /// </summary>
            var alreadyIncluded = new[]
            {
                new FederatedColumn("TypeId", "numeric"),
                new FederatedColumn("Count", "numeric"),
                new FederatedColumn("UniqueTypeId", "string"),
                new FederatedColumn("UniqueId", "string"),
                new FederatedColumn("SourceDocumentId", "numeric"),
                new FederatedColumn("Count", "numeric"),
                new FederatedColumn(Constants.AssembleModelNameProperty, "numeric"),
                new FederatedColumn("ColorOverrides", "string")
            };

            // propsToInclude is the list of required output parameters (as strings)
            var propsToInclude = new[]
                {
                    "sourceid", "categoryname", "takeoffquantity", "typename", "familyname", "istype", "unitcost", "categoryid","handle"
                }
                .Union(query.GroupSpecification.GroupByFieldsAndValues.Select(x => x.Item1.ToLowerInvariant()))
                .Union(query.GetWhereClauseGenerator(columnCatalog).ColumnNames.Select(columnName => columnName.ToLowerInvariant()))
                .Union(query.AdditionalColumns.Select(columnName => columnName.ToLowerInvariant()))
                .Union(CurtainWallGhostChecks.Select(x => x.ToLowerInvariant()))
                .Union(StructuralTrussesGhostChecks.Select(x => x.ToLowerInvariant()))
                .Union(columnCatalog.UtilizedTakeoffQuantityMetadata.Select(x => x.Key.ToLowerInvariant()))
                .Where(x => alreadyIncluded.All(ac => ac.Id.ToLowerInvariant() != x))
                .ToList();

            // selections is a list of the concatenated SQL required to create the output columns
            var selections = new List<string>();

            if (query.AdditionalFederatedColumns.Any())
            {
                var remainingFederatedColumnsToCheck = query.AdditionalFederatedColumns
                    .Except(alreadyIncluded);
                foreach (var federatedColumn in remainingFederatedColumnsToCheck)
                {
                    // Only the first metadata entry that matches the federated column is used; a
                    // column with no match or an Id of 0 or less is skipped.
                    var prop = columnCatalog.Metadata.FirstOrDefault(x => federatedColumn.Matches(x));
                    if (prop != null && prop.Id > 0)
                    {
                        var propertyName = query.GetAdditionalColumnAlias(prop);
                        if (prop.IsQuantity)
                        {
                            InstanceQuantitySelects(prop.TableAlias, prop, selections, propertyName);
                        }
                        else
                        {
                            InstanceDataSelects(dataColumnPrefix, prop, selections, propertyName);
                        }

                        // Remove the 'standard' columns we would have added on the 
                        // normal path
                        propsToInclude.Remove(propertyName.ToLowerInvariant());
                    }
                }
            }

            // Select the data table columns that are to be included in the output and
            // weren't already added via the alias method.
            foreach (var data in columnCatalog.DataMetadata.Where(x => propsToInclude.Contains(x.Key.ToLowerInvariant())))
            {
                InstanceDataSelects(dataColumnPrefix, data.Value, selections, data.Value.PropertyName);
            }

            // Select the quantity table columns that are being included in the output,
            // prefixed with the quantity table alias
            foreach (var quantity in columnCatalog.QuantityMetadataWithCurrency.Where(x => propsToInclude.Contains(x.Key.ToLowerInvariant())))
            {
                var propertyName = quantity.Value.PropertyName;
                InstanceQuantitySelects(quantity.Value.TableAlias, quantity.Value, selections, propertyName);
            }

            // Items are joined with ", " and no trailing comma; the caller adds ", C.Name as
            // CategoryName" after it. An empty selection list would leave a bare leading comma in
            // the SELECT.
            return string.Join(", ", selections);
        }

        /// <summary>
        /// Add T-SQL statement for selecting a DATA table column
        /// </summary>
        /// <param name="data"></param>
        /// <param name="selections">List of SQL clauses to concatenate from multiple selections</param>
        /// <param name="dataColumnPrefix"></param>
        /// <param name="propertyName">Name of the output column</param>
        private static void InstanceDataSelects(
            string dataColumnPrefix,
            PropertyMetadata data,
            ICollection<string> selections,
            string propertyName)
        {
            /// All the basic columns are already included (above) so avoid duplicating
            /// their select statements.
            var alreadyIncluded = new[] { "takeoffquantity", "istype" };
            // Date columns are cast to nvarchar(50) so downstream code gets text; those values
            // need converting back to dates before comparison.
            selections.Add(string.Format(data.DataType == "date" ? "Cast({0}.[{1}] as nvarchar(50)) as [{2}]" : "{0}.[{1}] as [{2}]", dataColumnPrefix, data.PropertyName, propertyName));
            // TakeoffQuantity and IsType get no _TypeScope flag; every other data column gets a
            // [Name_TypeScope] column set to 1 only when the instance has a TypeId and its value
            // equals the type row TD's value.
            if (!alreadyIncluded.Contains(data.PropertyName.ToLowerInvariant()))
            {
                // SQL Server thinks something can be 'null' OR '0'. ISNULL having the second parameter be
                // (possibly implicitly) converted to a number doesn't seem to do the trick. EXCEPT it turns
                // out that doing the comparison with ISNULL(X,0) works in one direction, but not the other.
                // For literals, it appears SQL Server doesn't consider '' to be 0, but for some (possibly related) reason
                // considers nulls or empty strings to be equal?? Anyway, in the comparison below, what remains is a type
                // comparison mismatch to null or empty string, or ISNULL to null or zero.
                switch (data.DataType)
                {
                    case "date":
                        // Dates compare through ISNULL(x,'') so a null on both sides counts as
                        // equal; e.g. instance null and type null gives 1, instance null and type
                        // set gives 0.
                        selections.Add(string.Format("[{3}{1}] = CASE WHEN {2}.TypeId IS NOT NULL AND ISNULL({2}.[{0}],'') = ISNULL(TD.[{0}],'') THEN 1 ELSE 0 END", data.PropertyName, UnitDataConstants.TypeScopedColumnIndicator, dataColumnPrefix, propertyName));
                        break;
                    default:
                        // Non-date columns treat null as 0, so null on one side and 0 on the other
                        // counts as a match.
                        selections.Add(string.Format("[{3}{1}] = CASE WHEN {2}.TypeId IS NOT NULL AND ISNULL({2}.[{0}],0) = ISNULL(TD.[{0}],0) THEN 1 ELSE 0 END", data.PropertyName, UnitDataConstants.TypeScopedColumnIndicator, dataColumnPrefix, propertyName));
                        break;
                }
            }
        }

        /// <summary>
        /// Add T-SQL statements for selecting a QUANTITY table column
        /// </summary>
        /// <param name="quantity"></param>
        /// <param name="quantityColumnPrefix">Quantity column alias and/or output column prefix</param>
        /// <param name="selections">List of SQL to concatenate into T-SQL clause</param>
        /// <param name="propertyName">Name of the output column</param>
        private static void InstanceQuantitySelects(
            string quantityColumnPrefix,
            PropertyMetadata quantity,
            ICollection<string> selections,
            string propertyName)
        {
            // Select the value of the quantity column (but prefix the column name with either the quantity alias or the column name)
            selections.Add(string.Format("{0}.[{1}] as [{2}]", quantityColumnPrefix, quantity.PropertyName, propertyName));

            // Determine whether or not the value should be filtered with the TypeScope
            // If Takeoffs are additive, always select the quantity
            // If Takeoffs are evenly dividable, always select the quantity
            // If Takeoffs are replaced, optimize the query by only including the values if the host type id is not null and the value is not 0
            switch (quantity.AggregationRule)
            {
                // Additive quantities always get a flag of 0, so they are never treated as
                // matching their type.
                case AggregationRule.Additive:
                    selections.Add(string.Format("[{0}{1}] = 0 ", propertyName, UnitDataConstants.TypeScopedColumnIndicator));
                    break;
                case AggregationRule.Replace:
                    selections.Add(string.Format("[{3}{1}] = CASE WHEN {2}.TypeId IS NOT NULL AND ISNULL({2}.[{0}],0) = ISNULL(T.[{0}],0) THEN 1 ELSE 0 END", quantity.PropertyName, UnitDataConstants.TypeScopedColumnIndicator, quantityColumnPrefix, propertyName));
                    break;
            }
        }
    }
}
