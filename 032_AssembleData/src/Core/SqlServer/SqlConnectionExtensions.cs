/*
 * Reads column metadata from sys.columns for a table given by schema and table name. The name is
 * bracket-quoted and resolved with OBJECT_ID, and the query can run on a caller's transaction.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace Assemble.Data.Core.SqlServer;

public static class SqlConnectionExtensions
{
    /// <summary>
    /// Returns the names of the table's sparse columns. An unknown table makes OBJECT_ID return
    /// NULL, so the set comes back empty.
    /// </summary>
    public static async Task<HashSet<string>> GetSparseColumnsAsync(this SqlConnection connection, string schemaName, string tableName,
        SqlTransaction transaction = null, CancellationToken cancellationToken = default)
    {
        var sql = """
            select name
            from sys.columns
            where object_id = OBJECT_ID(@schema_table) and is_sparse = 1
            """;

        // Names are compared with the default string comparer, so lookups are case-sensitive.
        var result = new HashSet<string>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = sql;
            // Each part is bracketed before OBJECT_ID resolves it, so names containing dots or
            // spaces still resolve to one object.
            command.Parameters.AddWithValue("schema_table", $"[{schemaName}].[{tableName}]");
            command.Transaction = transaction;

            using var reader = await command
                .ExecuteReaderAsync(CommandBehavior.SingleResult, cancellationToken)
                .ConfigureAwait(false);

            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var columnName = reader.GetString(0);
                result.Add(columnName);
            }
        }
        return result;

    }

    /// <summary>
    /// Returns the name of the table's column set column, or null when the table has none or does
    /// not exist. SingleRow reads at most the first match.
    /// </summary>
    public static async Task<string> GetColumnSetNameAsync(this SqlConnection connection, string schemaName, string tableName,
        SqlTransaction transaction = null, CancellationToken cancellationToken = default)
    {
        var sql = """
            select name
            from sys.columns
            where object_id = OBJECT_ID(@schema_table) and is_column_set = 1
            """;

        using (var command = connection.CreateCommand())
        {
            command.CommandText = sql;
            command.Parameters.AddWithValue("schema_table", $"[{schemaName}].[{tableName}]");
            command.Transaction = transaction;

            using var reader = await command
                .ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken)
                .ConfigureAwait(false);

            return await reader
                .ReadAsync(cancellationToken)
                .ConfigureAwait(false) ? reader.GetString(0) : null;
        }
    }
}
