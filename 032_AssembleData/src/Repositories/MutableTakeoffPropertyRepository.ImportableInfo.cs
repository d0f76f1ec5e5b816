/*
 * Reads importable metadata and data for a set of merged source keys in a model version, lists
 * column info for a query's extra columns, and applies staged Depot changes by ticket. The
 * importable-info methods send the distinct keys as a table-valued parameter to SQL built by
 * SqlQueryVisitor, then split the two result sets into per-key dictionaries. GetColumnInfos builds
 * its own SQL from a column catalog and only queries when a requested column is a known
 * non-quantity property. The Depot methods run inside one transaction scope. They check that one
 * user staged all tickets and that this user is the caller, then apply type and instance changes
 * and mark each ticket completed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Assemble.Data.Interfaces;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Microsoft.AspNetCore.Http;
using NewRelic.Api.Agent;
using Dapper;
using MicroOrm.Dapper.Repositories;
using Assemble.Common.Core.Security;
using Microsoft.Extensions.Logging;
using Assemble.Common.Caching;
using Assemble.Common.Extensions;
using System.Data;
using System.Transactions;
using System.Security;
using Assemble.Data.Readers;

namespace Assemble.Data.Repositories
{
    public partial class MutableTakeoffPropertyRepository : DapperRepository<MutableTakeoffProperty>, IMutableTakeoffPropertyRepository
    {
        public ModelVersionImportInfo GetImportableInfo(IEnumerable<MergedKey> sourceIds, ModelVersion modelVersion, IEnumerable<string> modelColumns, IEnumerable<string> assembleColumns, IEnumerable<string> dataColumnNames)
        {
            // Reuses the array when the caller already passed one, so the sequence is enumerated
            // only once.
            var keys = sourceIds as MergedKey[] ?? sourceIds.ToArray();
            var parameterData = new DataTable();
            // Names the table-valued parameter type, so a server-side table type of this name must
            // exist with these two long columns in this order.
            SqlMapper.SetTypeName(parameterData, "MergedKey");
            parameterData.Columns.Add("SourceDocumentId", typeof(long));
            parameterData.Columns.Add("SourceId", typeof(long));

            // Repeated keys, as MergedKey's equality decides, are sent only once.
            foreach (var key in keys.Distinct())
            {
                parameterData.Rows.Add(key.SourceDocumentId, key.SourceId);
            }

            var sql = SqlQueryVisitor.GetImportableInfoSql(modelVersion, modelColumns, assembleColumns, dataColumnNames);

            // Allows up to 1200 seconds here, instead of the SqlCommandTimeout used by
            // GetColumnInfos.
            using (var multi = Connection.QueryMultiple(sql, new { PROJECTID = modelVersion.ProjectId, DATA = parameterData }, commandTimeout: 1200))
            {
                // The result sets must be read in order. The first holds column metadata, grouped
                // into one list per key. The second holds data rows keyed by QuerySourceDocumentId
                // and SourceId, and only the first row for each key is kept. Each Dapper dynamic
                // row is cast to IDictionary<string, object> so its columns can be read by name.
                return new ModelVersionImportInfo
                {
                    Metadata = multi.Read<ModelVersionImportColumnInfo>(true)
                                    .GroupBy(d => new MergedKey(d.SourceDocumentId, d.SourceId))
                                    .ToDictionary(g => g.Key, g => g.ToList()),
                    Data = multi.Read(true)
                                    .GroupBy(d => new MergedKey((long)d.QuerySourceDocumentId, (long)d.SourceId))
                                    .ToDictionary(g => g.Key, g => (IDictionary<string, object>)g.First())
                };
            }
        }

        public async Task<ModelVersionImportInfo> GetImportableInfoAsync(IEnumerable<MergedKey> sourceIds, ModelVersion modelVersion, IEnumerable<string> modelColumns, IEnumerable<string> assembleColumns, IEnumerable<string> dataColumnNames)
        {
            var keys = sourceIds as MergedKey[] ?? sourceIds.ToArray();
            var parameterData = new DataTable();
            SqlMapper.SetTypeName(parameterData, "MergedKey");
            parameterData.Columns.Add("SourceDocumentId", typeof(long));
            parameterData.Columns.Add("SourceId", typeof(long));

            foreach (var key in keys.Distinct())
            {
                parameterData.Rows.Add(key.SourceDocumentId, key.SourceId);
            }

            var sql = SqlQueryVisitor.GetImportableInfoSql(modelVersion, modelColumns, assembleColumns, dataColumnNames);

            using (var multi = await Connection.QueryMultipleAsync(sql, new { PROJECTID = modelVersion.ProjectId, DATA = parameterData }, commandTimeout: 1200))
            {
                // Awaits each read in turn and keeps the same result-set order as
                // GetImportableInfo.
                return new ModelVersionImportInfo
                {
                    Metadata = (await multi.ReadAsync<ModelVersionImportColumnInfo>(true))
                                    .GroupBy(d => new MergedKey(d.SourceDocumentId, d.SourceId))
                                    .ToDictionary(g => g.Key, g => g.ToList()),
                    Data = (await multi.ReadAsync(true))
                                    .GroupBy(d => new MergedKey((long)d.QuerySourceDocumentId, (long)d.SourceId))
                                    .ToDictionary(g => g.Key, g => (IDictionary<string, object>)g.First())
                };
            }
        }

        public ModelVersionImportInfo GetImportableInfo(IEnumerable<MergedKey> sourceIds, ModelVersion modelVersion, IEnumerable<string> modelColumns, IEnumerable<string> dataColumnNames)
        {
            // Passes an empty assemble-column list, so no assemble columns are requested.
            return GetImportableInfo(sourceIds, modelVersion, modelColumns, Enumerable.Empty<string>().ToList(), dataColumnNames);
        }

        public IEnumerable<ModelVersionImportColumnInfo> GetColumnInfos(Query query, ModelVersion modelVersion)
        {
            var columnCatalog = new ModelVersionColumnCatalog(Connection, modelVersion, _cacheService);
            // Overwrites the caller's QueryType with All, so the passed query object stays changed
            // after this call.
            query.QueryType = QueryType.All;

            // Keeps only extra columns that the catalog knows as non-quantity properties. This
            // filter is lazy and runs when the join below evaluates it.
            var viableColumns = query.AdditionalColumns.Where(ac => columnCatalog.Metadata.Any(md => md.PropertyName == ac && !md.IsQuantity));

            // Each name becomes a Unicode SQL literal with single quotes doubled, e.g. O'Neil
            // becomes N'O''Neil', and the literals are joined by commas.
            var columnList = string.Join(", ", viableColumns.Select(pn => "N'" + pn?.Replace("'", "''") + "'").ToArray());

            // With no viable column, returns an empty list and issues no query.
            if (string.IsNullOrEmpty(columnList)) return new List<ModelVersionImportColumnInfo>();

            // Writes the query's own SQL first, then wraps it with the schema names, the literal
            // list and flags for whether the catalog has source lookup tables.
            var sql = SqlQueryVisitor.BuildImportableInfoSqlOnce(SqlQueryVisitor.Write(query, columnCatalog), modelVersion.ModelSchemaName, modelVersion.SchemaName, columnList, columnCatalog.HasSourceColumnCatalog, columnCatalog.HasSourceColumnCatalogLookup);

            return Connection.Query<ModelVersionImportColumnInfo>(sql, buffered: true, commandTimeout: SqlCommandTimeout);
        }

        public void ApplyDepotedChanges(params string[] tickets)
        {
            // All updates for all tickets share one ambient transaction with a 600-second timeout.
            // An exception before Complete leaves it uncommitted and rolls everything back.
            using (var transactionScope = new TransactionScope(TransactionScopeOption.Required, TimeSpan.FromSeconds(600)))
            {
                // The query groups by UserId, so tickets staged by several users yield several rows
                // and are treated as 0; with no matching ticket it also yields 0, which never
                // equals a real user id and so throws.
                var userIds = Connection.Query<int>("select UserId from Depot where Ticket in @tickets group by UserId", new { tickets }).ToList();
                var userId = userIds.Count == 1 ? userIds[0] : 0;
                // Compared with the id of the user on the current request context.
                if (userId != _userRequestContext.User.GetUserId())
                {
                    //Throw a security exception if the user that Depotted is not the user that is trying to apply.
                    throw new SecurityException("The logged in user is not the user that Depoted the item(s) {0}".Formatter(tickets.StringJoin(", ")));
                }

                foreach (var ticket in tickets)
                {
                    var start = DateTime.Now;
                    // Applies type-level changes (flag true) before instance-level ones (false)
                    // for the same ticket. Each call returns the row count that is logged below.
                    var typeUpdated = ApplyDepotChanges(Connection, ticket, true);
                    var instanceUpdated = ApplyDepotChanges(Connection, ticket, false);
                    var finish = DateTime.Now;
                    Logger.LogDebug("Executed Import query in {0} seconds updating {1} rows for type properties and {2} rows for instance properties",
                        (finish - start).TotalSeconds,
                        typeUpdated,
                        instanceUpdated);

                    // Stamps the ticket completed with local time and sets Status to 2 in the same
                    // transaction, so a later failure undoes this too.
                    Connection.Execute("UPDATE Depot SET Completed = @completed, [Status] = 2 WHERE Ticket = @ticket", new { ticket, completed = DateTime.Now });
                }

                transactionScope.Complete();
            }
        }

        public async Task ApplyDepotedChangesAsync(params string[] tickets)
        {
            // Async flow is enabled so the ambient transaction carries across the awaits below.
            using (var transactionScope = new TransactionScope(TransactionScopeOption.Required, TimeSpan.FromSeconds(600), TransactionScopeAsyncFlowOption.Enabled))
            {
                var userIds = (await Connection.QueryAsync<int>("select UserId from Depot where Ticket in @tickets group by UserId", new { tickets })).ToList();
                var userId = userIds.Count == 1 ? userIds[0] : 0;
                // Here the caller's id comes from the current HttpContext user, not from the
                // request context used by the synchronous version.
                if (userId != _contextAccessor.HttpContext.User.GetUserId())
                {
                    //Throw a security exception if the user that Depotted is not the user that is trying to apply.
                    throw new SecurityException("The logged in user is not the user that Depoted the item(s) {0}".Formatter(tickets.StringJoin(", ")));
                }

                foreach (var ticket in tickets)
                {
                    var start = DateTime.Now;
                    // Awaits each apply in sequence, so the two calls for a ticket never overlap
                    // on the shared connection.
                    var typeUpdated = await ApplyDepotChangesAsync(Connection, ticket, true);
                    var instanceUpdated = await ApplyDepotChangesAsync(Connection, ticket, false);
                    var finish = DateTime.Now;
                    Logger.LogDebug("Executed Import query in {0} seconds updating {1} rows for type properties and {2} rows for instance properties",
                        (finish - start).TotalSeconds,
                        typeUpdated,
                        instanceUpdated);

                    await Connection.ExecuteAsync("UPDATE Depot SET Completed = @completed, [Status] = 2 WHERE Ticket = @ticket", new { ticket, completed = DateTime.Now });
                }

                // Only reached when every ticket has been applied and marked.
                transactionScope.Complete();
            }
        }
    }
}
