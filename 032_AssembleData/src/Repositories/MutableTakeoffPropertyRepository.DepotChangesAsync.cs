/*
 * Copies property values staged under a ticket onto their target tables, and reads a
 * per-model-version dictionary of names by column. ApplyDepotChangesAsync queries the staged
 * property names, groups them by schema and table, builds one pivot-and-update command per table
 * from a SQL template, and sums the rows each command affects. GetElementValueDictionary runs one
 * query and groups the returned names by column.
 */
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities.Takeoff;
using Dapper;
using MicroOrm.Dapper.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Assemble.Common.Extensions;

namespace Assemble.Data.Repositories
{
    public partial class MutableTakeoffPropertyRepository : DapperRepository<MutableTakeoffProperty>, IMutableTakeoffPropertyRepository
    {
        private async Task<int> ApplyDepotChangesAsync(IDbConnection connection, string ticket, bool forTypes)
        {
            var forTypesText = forTypes ? "true" : "false";
            var ret = 0;
            // forTypes reaches the SQL only as the literal text true or false.
            var properties = (await connection.QueryAsync(string.Format(GetDepotPropertyNamesSql, forTypesText), new { ticket })).ToList();
            if (properties.Count > 0)
            {
                foreach (var schema in properties.GroupBy(p => p.SchemaName))
                {
                    foreach (var table in schema.GroupBy(p => p.TableName))
                    {
                        // Each property yields a #HAS_ flag that is 1 when a staged row names it,
                        // and a value column holding that value unless the text is 'null'; quotes
                        // are doubled for the N'' literal and ] for the bracketed name, so O'Neil]
                        // becomes N'O''Neil]' and [O'Neil]]].
                        var colList = string.Join(",\r\n\t\t", table.Select(p => string.Format("MAX(CASE WHEN PropertyName = N'{0}' THEN 1 ELSE 0 END) as [#HAS_{1}], MAX(CASE WHEN PropertyName = N'{0}' and c.[Value] <> 'null' THEN c.[Value] ELSE NULL END) as [{1}]", ((string)p.PropertyName)?.Replace("'", "''"), ((string)p.PropertyName)?.Replace("]", "]]"))));
                        // A target column changes only where its flag is 1, so properties not
                        // staged keep their value, while a staged 'null' writes NULL.
                        var updateList = string.Join(",\r\n\t\t", table.Select(p => string.Format("T.[{0}] = CASE WHEN S.[#HAS_{0}] = 1 THEN s.[{0}] ELSE T.[{0}] END", ((string)p.PropertyName)?.Replace("]", "]]"))));
                        // IsMerged is read from the first row of the whole result, not from this
                        // table's rows.
                        string command = string.Format(ApplyDepotChangesSql,
                            forTypesText,
                            schema.Key,
                            table.Key,
                            colList,
                            forTypes ? "OR d.TypeId = c.SourceId" : string.Empty,
                            updateList,
                            properties.First().IsMerged ? "AND ISNULL(d.SourceDocumentId, 0) = ISNULL(c.SourceDocumentId, 0) " : string.Empty);
                        var start = DateTime.Now;
                        try
                        {
                            // The 600-second timeout applies to each table's command, and the
                            // affected-row counts add up across tables.
                            ret += await connection.ExecuteAsync(command, new { ticket }, commandTimeout: 600);
                            var end = DateTime.Now;
                            Logger.LogTrace("Applied Depot Changes '{0}' in {1}", ticket, end - start);
                        }
                        catch (Exception e)
                        {
                            var end = DateTime.Now;
                            Logger.LogWarning(e, $"Error applying Depot Changes '{ticket}' in {end - start}");
                            // Rethrowing stops the remaining tables, and the rows counted so far
                            // are never returned.
                            throw;
                        }
                    }
                }
            }
            return ret;
        }

        public IDictionary<string, IList<string>> GetElementValueDictionary(int modelVersionId)
        {
            var ret = new Dictionary<string, IList<string>>();
            // The model-version id becomes part of a table name, so 42 gives ModelVersion42.
            var command = GetElementDictionarySql.Formatter("ModelVersion" + modelVersionId.ToString());
            foreach (var property in Connection.Query(command))
            {
                // The first row for a column creates its list, and repeated names are all kept.
                if (!ret.ContainsKey(property.ColumnName))
                {
                    ret[property.ColumnName] = new List<string>();
                }
                ret[property.ColumnName].Add(property.Name);
            }
            return ret;
        }
    }
}
