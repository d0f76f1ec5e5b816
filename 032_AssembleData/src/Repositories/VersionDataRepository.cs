/*
 * Builds and runs a paged T-SQL query over a model version's Data table and returns the SQL text
 * with the rows. QueryDataAsync numbers the eligible elements by primary key in a CTE, leaving out
 * type rows, rows of referenced categories and ghost elements. It then joins the requested page
 * back to Data, Quantity and Category. BuildColumnSelect turns each requested column's metadata
 * into a select expression, converting quantities to their display unit and computing TotalCost
 * per takeoff quantity. AddGhostFilters and BuildGhostFilter supply the ghost predicates, and one
 * of them can be switched off by an environment setting.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Data;
using System.Text;
using Dapper;
using System;
using Assemble.Common.Extensions;
using Assemble.Domain;
using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;
using Assemble.Common.Core;
using Assemble.Common.Environment;
using Assemble.Data.Readers;
using Microsoft.Extensions.Logging;

namespace Assemble.Data.Repositories
{
    public class VersionDataRepository : IVersionDataRepository
    {
        private readonly IDbConnection _connection;
        private readonly IEnvironmentService _environmentService;
        private readonly ILogger<VersionDataRepository> _logger;

        public VersionDataRepository(IDbConnection connection, IEnvironmentService environmentService, ILogger<VersionDataRepository> logger)
        {
            _connection = connection;
            _environmentService = environmentService;
            _logger = logger;
        }

        /// <summary>
        /// startPosition and endPosition are 1-based, inclusive row numbers counted after
        /// filtering. The defaults 1 and 100 return the first 100 elements by PK, and 101 to 200
        /// returns the next page.
        /// </summary>
        public async Task<Tuple<string, IEnumerable<object>>> QueryDataAsync(
            ModelVersion modelVersion,
            IModelVersionColumnCatalog columnCatalog,
            IDictionary<string, PropertyMetadata> columns,
            int startPosition = 1,
            int endPosition = 100)
        {
            var columnValueExpressions = BuildColumnSelect(columnCatalog, columns);
            // Category is read from dbo, not the version schema. Both the CTE and the outer select
            // use this join, so alias C is there for the filters and for the CategoryName column.
            // Because the CTE tests C.IsReferenced = 0, a row with no matching category gets NULL
            // there and drops out.
            var joinClause = "left join [dbo].[Category] C on C.Id = D.CategoryId";

            //Build the SQL statement

            var cteName = "rows_cte";
            var rowNumberName = "row_num";

            // The list starts with two predicates, so the WHERE built from it is never empty.
            // AddGhostFilters may append more.
            var rowNumberWhereExpressions = new List<string>()
            {
                "D.[IsType] = 0",
                "C.IsReferenced = 0",
            };

            AddGhostFilters(columnCatalog, rowNumberWhereExpressions);

            // The leading semicolon ends any previous statement, which T-SQL requires before WITH.
            // Quantity is joined here because the ghost filters test Q columns. ROW_NUMBER over PK
            // gives every page a fixed order.
            var rowNumberCte = $@";with {cteName} as (
	select
		D.[PK],
		ROW_NUMBER() OVER (ORDER BY D.[PK]) as [{rowNumberName}]
	from [{modelVersion.SchemaName}].[Data] D
    left join [{modelVersion.SchemaName}].[Quantity] Q on D.PK = Q.PK
	{joinClause}
	{BuildWhereClause(rowNumberWhereExpressions.ToArray())}
)";

            // BETWEEN includes both ends, and the bounds go in as @startPosition and @endPosition
            // parameters rather than as literal text.
            var whereClause = BuildWhereClause($@"[{cteName}].[{rowNumberName}] between @startPosition and @endPosition");

            // The inner join from the CTE keeps only rows that passed the filters and fall within
            // the page. Quantity and Category are joined again because the column expressions
            // refer to D, Q and C.
            var sql =
                $@"{rowNumberCte}
select
	{columnValueExpressions}
from [{cteName}]
inner join [{modelVersion.SchemaName}].[Data] D on [{cteName}].PK = D.PK
left join [{modelVersion.SchemaName}].[Quantity] Q on D.PK = Q.PK
{joinClause}
{whereClause}";

            var data = await QueryWithStartPosition(sql, startPosition, endPosition);

            return new Tuple<string, IEnumerable<object>>(sql, data);
        }

        /// <summary>
        /// Prefixes "where " and joins the expressions with AND, each on its own indented line.
        /// With a single expression, as for the page filter, the result is just "where" followed by
        /// that expression.
        /// </summary>
        private string BuildWhereClause(params string[] whereExpressions) => "where " + whereExpressions.StringJoin("\n\t and ");

        public virtual async Task<IEnumerable<object>> QueryWithStartPosition(string sql, int startPosition, int endPosition)
        {
            return await _connection.QueryAsync(sql, new
                                                     {
                                                         startPosition,
                                                         endPosition
                                                     });
        }

        /// <summary>
        /// Emits one expression per column, in the dictionary's enumeration order. The checks run
        /// top to bottom, so a column flagged IsQuantity always takes the quantity path, whatever
        /// its key or Format.
        /// </summary>
        private string BuildColumnSelect(
            IModelVersionColumnCatalog columnCatalog,
            IDictionary<string, PropertyMetadata> columns)
        {
            var expressions = new List<string>();

            foreach (var column in columns)
            {
                if (column.Value.IsQuantity)
                {
                    expressions.Add(FormatQuantityColumn(columnCatalog, column.Value));
                }
                else if (
                    column.Key.Equals(
                        Constants.AssembleModelNameProperty,
                        StringComparison.InvariantCultureIgnoreCase))
                {
                    // The model name becomes a string literal with its apostrophes escaped rather
                    // than a column read. A null ModelName interpolates as empty, giving ''.
                    expressions.Add($"[{Constants.AssembleModelNameProperty}] = '{columnCatalog.ModelName?.EscapeApostropheForSql()}'");
                }
                else if (column.Key.Equals("CategoryName", StringComparison.InvariantCultureIgnoreCase))
                {
                    expressions.Add($"[{column.Key}] = {"C"}.[Name]");
                }
                else if (!string.IsNullOrWhiteSpace(column.Value.Format))
                {
                    // A non-blank Format is used verbatim as the whole select expression, so any
                    // column alias has to be part of it.
                    expressions.Add(column.Value.Format);
                }
                else
                {
                    expressions.Add(FormatStandardColumn(column.Value));
                }
            }

            return expressions.StringJoin(",\n \t");
        }

        /// <summary>
        /// TableAlias D and ColumnName Level give D.[Level], which keeps the column's own name in
        /// the result.
        /// </summary>
        private static string FormatStandardColumn(PropertyMetadata property)
        {
            return $"{property.TableAlias}.[{property.ColumnName}]";
        }

        /// <summary>
        /// Count is the constant 1 per row, and TotalCost is a per-row CASE. Any other quantity is
        /// converted when the unit Ids differ, which includes exactly one unit being null. Equal
        /// Ids, or two null units, leave the raw column.
        /// </summary>
        private static string FormatQuantityColumn(IModelVersionColumnCatalog columnCatalog, PropertyMetadata property)
        {
            if (property.ColumnName.Equals("Count", StringComparison.InvariantCultureIgnoreCase))
            {
                return $"[{property.ColumnName}] = 1";
            }

            if (property.ColumnName.Equals(Constants.TotalCostPropertyName, StringComparison.InvariantCultureIgnoreCase))
            {
                return $"[{Constants.TotalCostPropertyName}] = {TotalCostCaseForInstances(columnCatalog)}";
            }

            if (property.Unit?.Id != property.SourceUnit?.Id)
            {
                var conversion = Unit.ConstructConversionExpression(property.SourceUnit, property.Unit, $"{property.TableAlias}.[{property.ColumnName}]");

                return $"[{property.ColumnName}] = {conversion}";
            }

            return FormatStandardColumn(property);
        }

        /// <summary>
        /// Builds a CASE on D.TakeoffQuantity. Count yields Q.UnitCost alone. Each other utilized
        /// takeoff quantity yields its value, converted when its units differ, times Q.UnitCost.
        /// Anything else gives NULL. A same-unit quantity Area with alias Q adds WHEN
        /// D.TakeoffQuantity = 'Area' THEN Q.[Area]*Q.UnitCost.
        /// </summary>
        private static string TotalCostCaseForInstances(IModelVersionColumnCatalog columnCatalog)
        {
            var caseBuilder = new StringBuilder("CASE WHEN D.TakeoffQuantity = 'Count' THEN Q.UnitCost");

            caseBuilder.AppendLine();

            // Count is left out case-insensitively because the first WHEN already covers it.
            foreach (var quantity in columnCatalog.UtilizedTakeoffQuantityMetadata.Where(x => x.Key.ToLowerInvariant() != "count"))
            {
                if (quantity.Value.Unit?.Id != quantity.Value.SourceUnit?.Id)
                {
                    caseBuilder.AppendFormat(
                        "WHEN D.TakeoffQuantity = '{0}' THEN {1}*Q.UnitCost",
                        quantity.Key.EscapeApostropheForSql(),
                         Unit.ConstructConversionExpression(quantity.Value.SourceUnit, quantity.Value.Unit, $"{quantity.Value.TableAlias}.[{quantity.Key}]"));
                }
                else
                {
                    caseBuilder.AppendFormat("WHEN D.TakeoffQuantity = '{0}' THEN {1}.[{2}]*Q.UnitCost", quantity.Key.EscapeApostropheForSql(), quantity.Value.TableAlias, quantity.Key);
                }

                // Each WHEN goes on its own line, since AppendFormat adds no newline.
                caseBuilder.AppendLine();
            }

            caseBuilder.Append("ELSE NULL END");
            return caseBuilder.ToString();
        }
        /// <summary>
        /// Add the filters that remove ghost elements: elements of the checked categories
        /// whose checked quantities are all missing or zero.
        /// </summary>
        private void AddGhostFilters(
            IModelVersionColumnCatalog columnCatalog,
            List<string> rowNumCteWhereExpressions)
        {
            // The curtain wall filter applies unless the setting
            // turn-off-curtain-wall-ghost-filter is true. A missing setting reads as false, so the
            // filter is on by default.
            if (!_environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter", false))
            {
                var curtainPanelGhostFilter = BuildGhostFilter(columnCatalog, SqlQueryVisitor.CurtainWallGhostChecks, "Doors", "Windows");

                if (!string.IsNullOrWhiteSpace(curtainPanelGhostFilter))
                {
                    rowNumCteWhereExpressions.Add(curtainPanelGhostFilter);
                }
            }

            // The structural truss filter has no switch and is always built.
            var structuralTrussGhostFilter = BuildGhostFilter(columnCatalog, SqlQueryVisitor.StructuralTrussesGhostChecks, "Structural Trusses");

            if (!string.IsNullOrWhiteSpace(structuralTrussGhostFilter))
            {
                rowNumCteWhereExpressions.Add(structuralTrussGhostFilter);
            }

            // Added only when the catalog lists HostCategoryName, the column this predicate reads.
            // ISNULL turns a null host into 'NULL' instead of an unknown result, so a curtain
            // panel without a host is kept rather than dropped by NOT over unknown.
            if (columnCatalog.DataMetadata.ContainsKey("HostCategoryName"))
            {
                rowNumCteWhereExpressions.Add("(NOT (C.[Name] = 'Curtain Panels' AND ISNULL(D.HostCategoryName, 'NULL') = 'Stacked Walls'))");
            }
        }

        /// <summary>
        /// Keeps only the check columns present in QuantityMetadata, and returns null when none
        /// are, which the caller skips. Categories Doors and Windows with one present check column
        /// A give (NOT (C.[Name] in ('Doors','Windows') AND ISNULL(Q.[A],0) = 0)).
        /// </summary>
        private static string BuildGhostFilter(IModelVersionColumnCatalog columnCatalog, string[] columnChecks, params string[] categories)
        {
            var qColumnChecks = columnChecks.Where(column => columnCatalog.QuantityMetadata.ContainsKey(column)).ToList();
            if (qColumnChecks.Any())
            {
                var whereQuantityCheck = string.Join(" AND ", qColumnChecks.Select(column => $"ISNULL(Q.[{column}],0) = 0"));
                var categoryCheck = string.Join(",", categories.Select(c => $"'{c}'"));

                return $"(NOT ({"C"}.[Name] in ({categoryCheck}) AND {whereQuantityCheck}))";
            }

            return null;
        }
    }
}
