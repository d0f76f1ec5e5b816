using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

using Assemble.Common.Extensions;
using Assemble.Domain;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Schema;
using Assemble.Domain.Interfaces;

using Query = Assemble.Domain.Entities.Takeoff.Query;

namespace Assemble.Data.Readers
{
	/// <summary>
	/// Visits classes in a takeoff Query in order to 
	/// create a sql query to be executed on the database.
	/// </summary>
	public partial class SqlQueryVisitor
	{
		/// <summary>
		/// Creates a instance of string class for total cost aggregated ignoring case.
		/// </summary>
		/// <param name="prefix">The prefix.</param>
		/// <param name="tableAlias">The table alias.</param>
		/// <returns></returns>
		private static string GetTotalCostAggregated(string prefix, string tableAlias)
		{
			// Wrapping in Sum makes this usable in a grouped select. An empty tableAlias gives an
			// unqualified column.
			const string totalCostAggregateSql = @"Sum({2}[{0}] ) as [{1}{0}]";

			return string.Format(
				totalCostAggregateSql,
				Constants.TotalCostPropertyName,
				prefix,
				tableAlias != string.Empty ? string.Format("{0}.", tableAlias) : string.Empty);
		}
		
		/// <summary>
		/// Visits the group part of a query.
		/// </summary>
		/// <param name="query">The query to visit.</param>
		/// <returns>The query.</returns>
		protected virtual Query VisitGroup(Query query)
		{
			EnterComment();

			VisitDataTreeCte(query, _federatedColumnCatalogs, firstCte: true);

			// SELECT
			_stringBuilder.Append("SELECT");
			AppendNewLine(Indentation.Same);

			_stringBuilder.Append(query.GroupSpecification.SelectClauseWithAlias);
			AppendNewLine(Indentation.Same);

			// The CASE is emitted only when the model's data exposes SourceDocumentId. Nulls are
			// mapped to 0 so a group that mixes null and a real id counts as differing. A
			// differing group returns int.MinValue as a sentinel instead of an arbitrary id.
			if (_primaryModelVersionColumnCatalog.DataMetadata.ContainsKey("SourceDocumentId"))
			{
				// IIF - default to null safe constant only when the min and max source document is different
				_stringBuilder.AppendFormat(
					",CASE " +
						"WHEN Max(ISNULL(D.[SourceDocumentId],0)) = Min(ISNULL(D.[SourceDocumentId],0)) " +
					"THEN Max(D.[SourceDocumentId]) " +
					"ELSE {0} " +
					"END as [SourceDocumentId]",
					int.MinValue);

				AppendNewLine(Indentation.Same);
			}

			if (query.ContainsExtraColumns("ColorOverrides",true))
			{
				// The same Max = Min test applies here. Null is mapped to a fixed string so a mix
				// of null and a colour reports the multiple-values marker.
				_stringBuilder.AppendFormat(
					",[ColorOverrides] = CASE WHEN MAX(ISNULL(ColorOverrides, '000,000,000')) = MIN(ISNULL(ColorOverrides, '000,000,000')) THEN max(ColorOverrides) ELSE '{0}' END",
					UnitDataConstants.MultipleValues);
				AppendNewLine(Indentation.Same);
			}
			
			// InstanceId is Max(SourceId), so a group of several instances shows one
			// representative id, not a unique one.
			_stringBuilder.Append(",Count(*) as Count, Max(D.SourceId) as InstanceId,");
			AppendNewLine(Indentation.Same);

			// Need to capture the TotalCost and UnitCost from the query, since they are defined in the Takeoff 
			// Library QueryView (and not the Model Data Mart) in order to ensure consistency of values displayed 
			// in the Take-off UI. Users might change which columns are selected in the Take-off UI in the future
			VisitUnitCostAggregated(query, alias: "D.");
			VisitTotalCostAggregated(query, string.Empty, "D");

			// These names are excluded because they are already produced above, by the count, cost
			// and quantity steps and by the group select list. Selecting them again would
			// duplicate column names.
			VisitAdditionalColumns(query, _primaryModelVersionColumnCatalog,
				new[] { "count", "typeid", "unitcost", "takeoffquantity", Constants.TotalCostPropertyName.ToLowerInvariant() }.Concat(query.GroupSpecification.SelectList.Select(x => x.ToLowerInvariant())));
			AppendNewLine(Indentation.Same);


			VisitTakeoffQuantity(query, null, withLeadingComma: true, alias: "D.");
			AppendNewLine(Indentation.Same);

			// FROM
			_stringBuilder.Append("FROM");
			AppendNewLine(Indentation.Same);

			//select from instance data which includes the scope and type, in addition to runtime calculations
			//done at database level
			VisitDenormalizedInstances(query, _primaryModelVersionColumnCatalog, true, true);
			AppendNewLine(Indentation.Outer);

			// WHERE
			VisitWhereClause(query, _primaryModelVersionColumnCatalog);
			AppendNewLine(Indentation.Same);
			
			// GROUP
			_stringBuilder.AppendFormat("GROUP BY {0}", query.GroupSpecification.GroupByClauseWithAlias);

			ExitComment();

			return query;
		}

		/// <summary>
		/// Visits the group level takeoff quantity part of a query.
		/// </summary>
		/// <param name="query">The query to visit.</param>
		/// <returns>The query.</returns>
		protected virtual Query VisitGroupLevelTakeoffQuantity(Query query)
		{
			EnterComment();

			// SELECT
			VisitDetailsSelect(query);

			// Need to capture the TotalCost and UnitCost from the query, since they are defined in the Takeoff 
			// Library QueryView (and not the Model Data Mart) in order to ensure consistency of values displayed 
			// in the Take-off UI. Users might change which columns are selected in the Take-off UI in the future
			VisitAllTotalCostsAggregated(query, _primaryModelVersionColumnCatalog);
			AppendNewLine(Indentation.Same);

			// FROM
			_stringBuilder.Append("FROM");
			AppendNewLine(Indentation.Same);

			//select from denormalized instance data
			VisitDenormalizedInstances(query, _primaryModelVersionColumnCatalog);
			AppendNewLine(Indentation.Outer);

			// WHERE
			VisitWhereClause(query, _primaryModelVersionColumnCatalog);
			AppendNewLine(Indentation.Same);

			ExitComment();

			return query;
		}

		/// <summary>
		/// Visits the consistency check part of the query.
		/// </summary>
		/// <param name="query">The query to visit.</param>
		/// <param name="columnName">Name of the column.</param>
		/// <param name="withLastCommad">if set to <c>true</c> including appending of last comma.</param>
		/// <param name="withCoalesce">Should the check use the coalesce function.</param>
		/// <param name="alias">The alias.</param>
		/// <param name="consistencyValue">The default consistency value.</param>
		/// <returns>The query.</returns>
		protected virtual Query VisitConsistencyValueDefinition(Query query, string columnName, bool withLastCommad = true, bool withCoalesce = true,
			string alias = "D.", object consistencyValue = null)
		{
			EnterComment();

			if (consistencyValue == null)
			{
				// Interpolate badge query value.
				consistencyValue = query.IsComparison ? "NULL" : string.Format("'{0}'", UnitDataConstants.MultipleValues);
			}

			_stringBuilder.AppendFormat(
				"[{0}] = CASE WHEN Max({3}{5}[{0}]{4}) = Min({3}{5}[{0}]{4}) THEN Max({5}[{0}]) ELSE {1} END{2}", 
				columnName, 
				consistencyValue, 
				withLastCommad ? "," : string.Empty, 
				withCoalesce ? "ISNULL(" : string.Empty,
				withCoalesce ? ",'')": string.Empty,
				alias);

			AppendNewLine(Indentation.Same);

			ExitComment();

			return query;
		}

		/// <summary>
		/// Gets the secondary quantities that match primary display from the catalogs
		/// </summary>
		/// <param name="query">the query to get secondary quantities for.</param>
		/// <param name="primaryColumnCatalog">The primary column catalog.</param>
		/// <param name="secondaryColumnCatalog">The secondary column catalog.</param>
		/// <returns>an IEnumerable of strings that contain sql formatting</returns>
		private static IEnumerable<string> GetSecondaryQuantitiesMatchingPrimaryDisplay(Query query,
			IModelVersionColumnCatalog primaryColumnCatalog,
			IModelVersionColumnCatalog secondaryColumnCatalog)
		{
			List<SecondaryQuantitySelect> columns = new List<SecondaryQuantitySelect>();

			query.SecondaryQuantityMap = GetSecondaryQuantityMap(primaryColumnCatalog, secondaryColumnCatalog, query.AdditionalColumns);

			var primaryQuantityMetadata = primaryColumnCatalog.ScopedQuantityData(query.AdditionalColumns);
			foreach (var quantityMetadata in primaryQuantityMetadata.Where(x => x.Key != "Count"))
			{
				// A primary quantity with no secondary match still gets a column, a typed NULL
				// float. This keeps the column set identical for every query, whatever matches
				// exist.
				if (query.SecondaryQuantityMap.TryGetValue(quantityMetadata.Value.PropertyName, out string match))
				{
					columns.Add(new SecondaryQuantitySelect(match.Bracketize(), PrimaryAlias + quantityMetadata.Value.PropertyName, quantityMetadata.Value.TableAlias, true));
				}
				else
				{
					columns.Add(new SecondaryQuantitySelect("cast(null as float)", PrimaryAlias + quantityMetadata.Value.PropertyName, quantityMetadata.Value.TableAlias, false));
				}
			}

			var secondaryQuantityMetadata = secondaryColumnCatalog.ScopedQuantityData(query.AdditionalColumns);
			foreach (var quantityMetadata in secondaryQuantityMetadata.Where(x => x.Key != "Count"))
			{
				columns.Add(new SecondaryQuantitySelect(quantityMetadata.Value.PropertyName.Bracketize(), SecondaryAlias + quantityMetadata.Value.PropertyName, quantityMetadata.Value.TableAlias, true));
			}

			columns.Add(new SecondaryQuantitySelect("UnitCost", "UnitCost", "Q", true));

			return columns.Select(GetSecondaryQuantitiesMatchingPrimaryDisplayFormatter);
		}

		private static string GetSecondaryQuantitiesMatchingPrimaryDisplayFormatter(SecondaryQuantitySelect columnPart)
		{
			// A non-column expression such as the NULL cast is written without a table alias.
			if (!columnPart.IsRealColumn)
				return columnPart.PropertyName + " as [" + columnPart.PropertyNameAlias + "]";

			return $"{columnPart.TableAlias}.{columnPart.PropertyName} as [{columnPart.PropertyNameAlias}]";
		}

		/// <summary>
		/// Will pair up quantities in these two catalogs based on the display type names of those quantities. Returns the names of the matching
		/// secondary quantities, keyed by the name of the primary quantity being matched to.
		/// </summary>
		/// <param name="primaryColumnCatalog">The primary column catalog.</param>
		/// <param name="secondaryColumnCatalog">The secondary column catalog.</param>
		/// <param name="additionalColumns">any additional columns, casue we need to scope by those too</param>
		/// <returns>a dictionary of primary quantities to secondary quantities</returns>
		private static Dictionary<string, string> GetSecondaryQuantityMap(IModelVersionColumnCatalog primaryColumnCatalog,
			IModelVersionColumnCatalog secondaryColumnCatalog, IEnumerable<string> additionalColumns)
		{
			Dictionary<string, string> returnValue = new Dictionary<string, string>();

			// grab just the quantities from the primary
			var primaryQuantities = primaryColumnCatalog.ScopedQuantityData(additionalColumns).Where(x => x.Key != "Count");
			// pivot the secondary quantities based on the display type names for easy lookup; of
			// several quantities sharing a display type, the first is matched
			var secondaryQuantityMetadataDictionary = secondaryColumnCatalog.QuantityMetadataWithCurrency.Values.GroupBy(x => x.DisplayTypeCustomAssemble).ToDictionary(x => x.Key, x => x.First());

			foreach (var primaryQuantity in primaryQuantities)
			{
				string displayTypeName = primaryQuantity.Value.DisplayTypeCustomAssemble;

				if (secondaryQuantityMetadataDictionary.TryGetValue(displayTypeName, out PropertyMetadata match))
				{
					// Keyed by the primary catalog key but valued with the secondary PropertyName.
					// Lookups at line 216 use the primary PropertyName, so they match only when
					// the key equals the PropertyName.
					returnValue.Add(primaryQuantity.Key, match.PropertyName);
				}
			}

			return returnValue;
		}

		private static IEnumerable<string> GetAssemblyCodeLevelColumns(Query query)
		{
			// Levels are 1-based and inclusive. A maximum of 3 yields the prefix plus 1, 2 and 3;
			// a maximum of 0 or less yields none.
			for (int level = 1; level <= query.AssemblyCodeMaxLevel; level++)
			{
				yield return Constants.AssemblyCodeLevelPropertyNamePrefix + level;
			}
		}

		/// <summary>
		/// Visits the assembly code select clause.
		/// </summary>
		/// <param name="query">The query.</param>
		/// <param name="columnCatalog">The column catalog to use when building things.</param>
		/// <param name="dataAlias">The data alias.</param>
		/// <param name="includeGroupColumns">Whether or not to include the group columns.</param>
		/// <returns>The query.</returns>
		protected virtual Query VisitAssemblyCodeSelect(Query query,
			IModelVersionColumnCatalog columnCatalog,
			string dataAlias = "D.",
			bool includeGroupColumns = true)
		{
			EnterComment();

			bool columnAdded = false;

			foreach (string assemblyCodeLevelColumn in GetAssemblyCodeLevelColumns(query))
			{
				if (query.ContainsExtraColumns(assemblyCodeLevelColumn, includeGroupColumns))
				{
					_stringBuilder.Append("AC." + assemblyCodeLevelColumn + ",");
					AppendNewLine(Indentation.Same);
					//add the AssemblyCodeLevel to the AlreadyAddedFields allows us to check later in VisitExtraColumnsSelect to add the AssemblyCode.
					query.AlreadyAddedFields.Add(assemblyCodeLevelColumn);
					columnAdded = true;
				}
			}

			//grab any assembly group columns
			foreach (ColumnInfo column in columnCatalog.AssemblyCodeCustomColumns)
			{
				if (query.ContainsExtraColumns(column.Name, includeGroupColumns)
					|| query.GetWhereClauseGenerator(columnCatalog).ColumnNames.Any(columnName => columnName == column.Name)
					|| (query.PropertyNames != null && query.PropertyNames.Any(x => x == column.Name)))
				{
					_stringBuilder.Append("AC.[" + column.Name + "],");
					AppendNewLine(Indentation.Same);
					//add to already added fields to prevent VisitExtraColumnsSelect from getting AssemblyCode.
					query.AlreadyAddedFields.Add(column.Name);
					columnAdded = true;
				}
			}

			//only add Assemble code to select if AC columns have been added
			if (columnAdded
				//and it isn't already in the select
				&& query.GetWhereClauseGenerator(columnCatalog).ColumnNames.All(columnName=> columnName != "AssemblyCode")
				&& (!query.ContainsExtraColumns("AssemblyCode", true)
				|| !columnCatalog.DataMetadata.ContainsKey("AssemblyCode")))
			{
				//add AC.AssemblyCode to AlreadyAddedField in order to prevent in VisitAdditionalColumns from selecting Assemblycode due to it not being included in the ui.
				query.AlreadyAddedFields.Add("AssemblyCode");
				_stringBuilder.Append(dataAlias + "AssemblyCode,");
				AppendNewLine(Indentation.Same);
			}

			ExitComment();

			return query;
		}

		/// <summary>
		/// Visits the data tree code select clause.
		/// </summary>
		/// <param name="query">The query.</param>
		/// <param name="columnCatalog">The column catalog to use when building things.</param>
		/// <param name="dataAlias">The data alias.</param>
		/// <param name="includeGroupColumns">Whether or not to include the group columns.</param>
		/// <returns>The query.</returns>
		protected virtual Query VisitDataTreeCodeSelect(Query query,
			IModelVersionColumnCatalog columnCatalog,
			string dataAlias = "D.",
			bool includeGroupColumns = true)
		{
			EnterComment();
			foreach (var group in GetInUseDataTreeLevels(query, columnCatalog).Select(x=>x.Value))
			{
				// The table alias [ColumnName_DataTreeId] must match the alias used where the
				// parent-code tables are joined, or the reference fails. No newline is appended
				// here, unlike the other select visitors.
				_stringBuilder.Append($"[{group.ColumnName}_{group.DataTreeId}].[{group.LevelName}] as [{group.LevelName}],");
				query.AlreadyAddedFields.Add(group.LevelName);
			}
			ExitComment();

			return query;
		}

		protected virtual Dictionary<string, DataTreeLevel> GetInUseDataTreeLevels(Query query, params IModelVersionColumnCatalog[] columnCatalog)
		{
			var columns = query.GroupSpecification.SelectList;

			//this will gather the columns we need to filter on
			columns.AddRange(query.AdditionalColumns);
			// SelectList builds a new list on each read, so the additional columns go into this
			// local copy only and the group specification is left as it was.
			columns = columns.Distinct().ToList();
			// Only the first catalog's DataTreeLevelDictionary is consulted, even when several
			// catalogs are passed. If no catalog is passed, FirstOrDefault returns null and this
			// line throws. If two levels share a LevelName, ToDictionary throws on the duplicate
			// key.
			return columnCatalog.FirstOrDefault().DataTreeLevelDictionary
				.Where(x => columns.Contains(x.Key))
				.Select(x=>x.Value)
				.ToDictionary(x => x.LevelName);
		}

		protected virtual bool VisitDataTree(Query query, IEnumerable<IModelVersionColumnCatalog> columnCatalog, bool firstCte = false)
		{
			if(query.UseTempTableForDataTree)
			{
				VisitDataTreeTempTable(query, columnCatalog);
				// Always returns false for the temp-table path, because no CTE was opened. A
				// following CTE must then start its own WITH.
				return false;
			}

			return VisitDataTreeCte(query, columnCatalog, firstCte);
		}

		protected virtual bool VisitDataTreeCte(Query query, IEnumerable<IModelVersionColumnCatalog> columnCatalog, bool firstCte = false)
		{
			var groups = GetInUseDataTreeLevels(query, columnCatalog.First()).Select(x=>x.Value).ToList();

			// When no data-tree level is in use, nothing is written and false is returned, so the
			// caller must not expect an open WITH clause.
			if (!groups.Any())
			{
				return false;
			}

			AppendNewLine(Indentation.Same);

			//add cte statement if this is the first cte or statement
			if (firstCte)
			{
				// The leading semicolon ends any statement before it, because T-SQL requires WITH
				// to open a new statement. Only the first CTE in a batch may emit it; later CTEs
				// must continue the same WITH list.
				_stringBuilder.AppendLine(";with ");
			}


			//use DISTINCT codes when the column names are distinct and when there are less than 2 columns.
			var distinct = columnCatalog.Count() <= 1 && groups.Select(x => x.ColumnName).Distinct().Count() <= 1 ? "DISTINCT" : string.Empty;
			//code cte statement, hard coded combines all columns into a where clause specifically with Union statements.
			var codeCteStatementName = "dt_codes";
			_stringBuilder.AppendLine($"{codeCteStatementName} as (");
			var dataTreeColumns = groups.Select(x => new { x.ColumnName, x.DataTreeId }).ToList().Distinct();
			var selectStatements = new List<string>();
			foreach (var columns in columnCatalog)
			{
				foreach(var dataTreeColumn in dataTreeColumns)
				{
					selectStatements.Add($@"
        SELECT {distinct} [{dataTreeColumn.ColumnName}] as [Code], {dataTreeColumn.DataTreeId} as DataTreeId
        FROM [ModelVersion{columns.ModelVersionId}].[Data]
        WHERE [{dataTreeColumn.ColumnName}] is not null
                    ");
				}
			}
			// UNION, not UNION ALL, so a code found in several models or columns yields one row. A
			// repeated code would otherwise repeat its parent-code row and multiply the rows
			// joined to it.
			_stringBuilder.Append($"{string.Join("UNION \n", selectStatements)}");
			AppendNewLine(Indentation.Same);
			// The trailing comma is required because at least one parent-code CTE always follows.
			// There is one per distinct DataTreeId, and groups is non-empty here.
			_stringBuilder.AppendLine("),");

			//get all the parent code statements for each data tree possible for the columns being queried
			var parentCodeCteStatements = new List<string>();
			foreach (var dataTreeId in dataTreeColumns.Select(x => x.DataTreeId).Distinct())
			{
				StringBuilder parentCodeStatement = new StringBuilder();
				var parentCodeStatementName = DataTreeParentCodesName(query, dataTreeId);
				parentCodeStatement.AppendLine($"{parentCodeStatementName} as (");
				var parentCodeSelectStatements = new List<string>();
				foreach (var group in groups.Where(x => x.DataTreeId == dataTreeId))
				{
					parentCodeSelectStatements.Add($"{GETPARENTCODEBYLEVEL_FUNC}([Code], [DataTreeId], {group.Level}) as [{group.LevelName}]");
				}
				parentCodeStatement.Append($@"
        SELECT [Code] as [Code],
            {string.Join(", \n \t \t",parentCodeSelectStatements)}
        FROM {codeCteStatementName}
        WHERE DataTreeId = {dataTreeId}");
				parentCodeStatement.AppendLine();
				parentCodeStatement.AppendLine(")");
				parentCodeCteStatements.Add(parentCodeStatement.ToString());
			}
			// No comma is written after the last parent-code CTE. The caller appends the outer
			// SELECT, or further CTEs with their own leading comma.
			_stringBuilder.Append(string.Join(",", parentCodeCteStatements));

			ExitComment();
			return true;
		}

		protected virtual void VisitDataTreeTempTable(Query query, IEnumerable<IModelVersionColumnCatalog> columnCatalog)
		{
			var groups = GetInUseDataTreeLevels(query, columnCatalog.First()).Select(x => x.Value).ToList();

			if (!groups.Any())
			{
				return;
			}

			AppendNewLine(Indentation.Same);
			//use DISTINCT codes when the column names are distinct and when there are less than 2 columns.
			var distinct = columnCatalog.Count() <= 1 && groups.Select(x => x.ColumnName).Distinct().Count() <= 1 ? "DISTINCT" : string.Empty;
			//code cte statement, hard coded combines all columns into a where clause specifically with Union statements.
			var codeCteStatementName = query.AddTempTable("#dt_codes");
			// The temp table is dropped first so the SELECT INTO does not fail when the same
			// session has already created it, for example on a re-run.
			_stringBuilder.AppendLine($"IF OBJECT_ID('tempdb..{codeCteStatementName}') IS NOT NULL DROP Table {codeCteStatementName}");
			_stringBuilder.AppendLine($"SELECT * INTO {codeCteStatementName} FROM (");
			var dataTreeColumns = groups.Select(x => new { x.ColumnName, x.DataTreeId }).ToList().Distinct();
			var selectStatements = new List<string>();
			foreach (var columns in columnCatalog)
			{
				foreach (var dataTreeColumn in dataTreeColumns)
				{
					selectStatements.Add($@"
        SELECT {distinct} [{dataTreeColumn.ColumnName}] as [Code], {dataTreeColumn.DataTreeId} as DataTreeId
        FROM [ModelVersion{columns.ModelVersionId}].[Data]
        WHERE [{dataTreeColumn.ColumnName}] is not null
                    ");
				}
			}
			_stringBuilder.Append($"{string.Join("UNION \n", selectStatements)}");
			AppendNewLine(Indentation.Same);
			_stringBuilder.AppendLine($") as dt");

			//get all the parent code statements for each data tree possible for the columns being queried
			var parentCodeCteStatements = new List<string>();
			foreach (var dataTreeId in dataTreeColumns.Select(x => x.DataTreeId).Distinct())
			{
				StringBuilder parentCodeStatement = new StringBuilder();
				var parentCodeStatementName = query.AddTempTable(DataTreeParentCodesName(query, dataTreeId));
				parentCodeStatement.AppendLine($"IF OBJECT_ID('tempdb..{parentCodeStatementName}') IS NOT NULL DROP Table {parentCodeStatementName}");
				parentCodeStatement.AppendLine($"SELECT * INTO {parentCodeStatementName} FROM (");
				var parentCodeSelectStatements = new List<string>();
				foreach (var group in groups.Where(x => x.DataTreeId == dataTreeId))
				{
					parentCodeSelectStatements.Add($"{GETPARENTCODEBYLEVEL_FUNC}([Code], [DataTreeId], {group.Level}) as [{group.LevelName}]");
				}
				parentCodeStatement.Append($@"
        SELECT [Code] as [Code],
            {string.Join(", \n \t \t", parentCodeSelectStatements)}
        FROM {codeCteStatementName}
        WHERE DataTreeId = {dataTreeId}");
				parentCodeStatement.AppendLine();
				// A derived table in SELECT INTO needs an alias. The alias is suffixed with the
				// DataTreeId so each block stays distinct.
				parentCodeStatement.AppendLine($") as pt{dataTreeId}");
				parentCodeCteStatements.Add(parentCodeStatement.ToString());
			}
			// Blocks are separated by newlines, not commas, because each temp table is its own
			// statement rather than part of a WITH list.
			_stringBuilder.Append(string.Join("\n", parentCodeCteStatements));

			ExitComment();
		}
	}
}
