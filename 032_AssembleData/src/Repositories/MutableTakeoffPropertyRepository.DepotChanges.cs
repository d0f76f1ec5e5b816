/*
 * Applies the property changes recorded under a ticket to the tables they belong to, by generating
 * one pivot-and-merge SQL statement per table. It first queries the affected property names,
 * groups them by schema and then by table, and fills the SQL template with per-property column and
 * update lists. It runs each statement, sums the affected row counts and logs how long each one
 * took.
 */
using System;
using System.Data;
using System.Linq;
using Assemble.Common.Data.Core;
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities.Takeoff;
using Dapper;
using Microsoft.Extensions.Logging;
using MicroOrm.Dapper.Repositories;

namespace Assemble.Data.Repositories;

public partial class MutableTakeoffPropertyRepository : DapperRepository<MutableTakeoffProperty>, IMutableTakeoffPropertyRepository
{
    private int ApplyDepotChanges(IDbConnection connection, string ticket, bool forTypes)
    {
        // The flag is inserted into both SQL templates as literal text, not passed as a parameter.
        var forTypesValue = forTypes ? "true" : "false";
        var result = 0;
        var depotProperties =
            connection.Query<dynamic>(string.Format(GetDepotPropertyNamesSql, forTypesValue), new { ticket }).ToList();
        if (depotProperties.Count > 0)
        {
            var modelVersions = depotProperties.GroupBy(p => p.SchemaName);
            foreach (var schema in modelVersions)
            {
                var objects = schema.GroupBy(p => p.TableName);
                foreach (var table in objects)
                {
                    // Each property produces two pivot columns: a presence flag and its value,
                    // with the string 'null' turned into SQL NULL. For example, Width yields
                    // [#HAS_Width] and [Width].
                    var select = string.Join(",\r\n\t\t",
                        table.Select(p =>
                            string.Format(
                                "MAX(CASE WHEN PropertyName = N'{0}' THEN 1 ELSE 0 END) as [#HAS_{1}], MAX(CASE WHEN PropertyName = N'{0}' and c.[Value] <> 'null' THEN c.[Value] ELSE NULL END) as [{1}]",
                                EscapeLiteral(p.PropertyName), EscapeIdentifier(p.PropertyName))));
                    // A target column is overwritten only when its flag is 1. Properties missing
                    // from the change keep their current value, while ones stored as 'null' are
                    // set to NULL.
                    var mergeUpdate = string.Join(",\r\n\t\t",
                        table.Select(p =>
                            string.Format("T.[{0}] = CASE WHEN S.[#HAS_{0}] = 1 THEN s.[{0}] ELSE T.[{0}] END",
                                EscapeIdentifier(p.PropertyName))));
                    string sql = string.Format(ApplyDepotChangesSql, forTypesValue, QuoteIdentifier(schema.Key),
                        QuoteIdentifier(table.Key), select,
                            forTypes ? "OR d.TypeId = c.SourceId" : string.Empty,
                            mergeUpdate,
                            depotProperties.First().IsMerged
                                ? "AND ISNULL(d.SourceDocumentId, 0) = ISNULL(c.SourceDocumentId, 0) "
                                : string.Empty);
                    var start = DateTime.Now;
                    try
                    {
                        // Row counts add up across all tables; each statement may run for up to
                        // 600 seconds.
                        result += connection.Execute(sql, new { ticket }, commandTimeout: 600);
                        var end = DateTime.Now;
                        Logger.LogTrace("Applied Depot Changes '{0}' in {1}",
                            ticket, end - start);
                    }
                    catch (Exception ex)
                    {
                        var end = DateTime.Now;
                        Logger.LogWarning(ex, $"Error applying Depot Changes '{ticket}' in {end - start}");
                        // The failure is logged with its elapsed time and then rethrown, so any
                        // remaining tables are not processed.
                        throw;
                    }
                }
            }
        }

        return result;
    }

    private static string EscapeLiteral(string value) => value?.Replace("'", "''");

    private static string EscapeIdentifier(string value) => value?.Replace("]", "]]");

    /// <summary>
    /// A null name stays null instead of becoming "[]".
    /// </summary>
    private static string QuoteIdentifier(string value) => value == null ? null : "[" + EscapeIdentifier(value) + "]";
}
