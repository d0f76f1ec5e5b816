/*
 * Runs a SQL query and groups the resulting property rows by a grouping-level column into lists
 * keyed by level. GetRollupDictionaryAsync gets an InMemoryDataReader from
 * GetInMemoryDataReaderAsync, then passes each row's properties through DynamicPropertiesReader.
 * Both steps log their elapsed time at debug level. Any failure is logged and rethrown wrapped
 * with the SQL text.
 */
using Assemble.Data.Interfaces;
using Assemble.Data.Readers;
using Assemble.Domain;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace Assemble.Data.Repositories;

public partial class TakeoffRepository : ITakeoffRepository, IMergeInstances
{
    private async Task<Dictionary<int, IList<DynamicPropertiesObject>>> GetRollupDictionaryAsync(
        string sql,
        IDictionary<string, PropertyMetadata> metadata, Query query = null,
        CancellationToken cancellation = default)
    {
        try
        {

            var totalSw = Stopwatch.StartNew();
            var rollups = new Dictionary<int, IList<DynamicPropertiesObject>>();

            using (var reader = await GetInMemoryDataReaderAsync(sql, cancellation))
            {
                // The ordinal is looked up once, and the callback reads the level from the
                // reader's current row, so it relies on being called while the reader sits on the
                // row whose properties it receives.
                int groupingLevelOrdinal = reader.GetOrdinal(GroupingLevelPropertyName);

                DynamicPropertiesReader.ReadAllInMemory(
                    reader, 0, metadata, query,
                    props =>
                    {
                        var item = new DynamicPropertiesObject { Properties = props };
                        int takeoffRollupLevel = reader.GetInt32(groupingLevelOrdinal);
                        // The first row of a level creates its list, and later rows append to it:
                        // levels 0, 1, 0 give two keys, with key 0 holding two items.
                        if (rollups.ContainsKey(takeoffRollupLevel))
                            rollups[takeoffRollupLevel].Add(item);
                        else
                            rollups[takeoffRollupLevel] = new List<DynamicPropertiesObject> { item };
                    },
                    cancellation);
            }

            totalSw.Stop();
            Logger.LogDebug("[TIMING] ReadAllInMemory processing finished in {ms} ms", totalSw.ElapsedMilliseconds);

            return rollups;

        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, becomes a plain Exception with the original
            // kept as its inner exception.
            var msg = $"SQL exception encountered.  SQL query: {sql}, SQL Exception: {ex}";
            Logger.LogError(ex.ToString());
            Logger.LogError(msg);
            throw new Exception(msg, ex);
        }
    }

    private async Task<InMemoryDataReader> GetInMemoryDataReaderAsync(string sql, CancellationToken cancellation)
    {
        var totalSw = Stopwatch.StartNew();
        await using var command = Connection.CreateCommand();
        command.CommandText = sql;
        command.CommandTimeout = CommandTimeout;

        // The command and database reader are disposed when this method returns, and only the
        // InMemoryDataReader goes back to the caller, which disposes it in its using block.
        await using var reader = await command.ExecuteReaderAsync(System.Data.CommandBehavior.SequentialAccess, cancellation);
        var inMemoryReadresult = await InMemoryDataReader.CreateAsync(reader, Logger, cancellation);
        totalSw.Stop();
        Logger.LogDebug($"[TIMING] InMemoryDataReader.CreateAsync finished in {totalSw.ElapsedMilliseconds} ms");
        
        return inMemoryReadresult;
    }
}
