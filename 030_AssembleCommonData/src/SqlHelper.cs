/*
 * Runs a script containing GO separators by splitting it into batches and executing them in order
 * on one reused command. The connection is opened first if it is not open. The sync and async
 * versions share the splitting rule, the 600-second default timeout and the optional transaction.
 * The first failing batch stops the rest. Earlier batches remain applied unless the caller rolls
 * back its transaction.
 */
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace Assemble.Common.Data;

public static class SqlHelper
{
    public static void ExecuteSqlQueries(
        this string sqlWithGo, 
        IDbConnection connection, 
        int commandTimeout = 600, 
        IDbTransaction transaction = null)
    {
        if (connection.State != ConnectionState.Open)
            connection.Open();

        // GO must be a standalone word at the end of a line, with optional whitespace around it.
        // The appended newline lets a final GO match. For "A\nGO\nB" the batches are "A" and
        // "\nB\n". Empty pieces, such as the one after a trailing GO, are dropped. Any line ending
        // in the word GO is a separator, even inside a statement.
        var commands =
            Regex.Split(sqlWithGo + "\n", @"\s*\bGO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)
                .Where(a => !string.IsNullOrEmpty(a));

        using (IDbCommand com = connection.CreateCommand())
        {
            com.CommandTimeout = commandTimeout;
            if (transaction != null)
                com.Transaction = transaction;
            foreach (var sql in commands)
            {
                // The same command object is reused, so its timeout and transaction apply to every
                // batch.
                com.CommandText = sql;
                com.ExecuteNonQuery();
            }
        }
    }

    public static async Task ExecuteSqlQueriesAsync(
        this string sqlWithGo,
        DbConnection connection,
        int commandTimeout = 600,
        DbTransaction transaction = null,
        CancellationToken cancellationToken = default)
    {
        // Batches run one at a time, and the token can cancel the open and each execution.
        if (connection.State != ConnectionState.Open)
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        var commands =
            Regex.Split(sqlWithGo + "\n", @"\s*\bGO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)
                .Where(a => !string.IsNullOrEmpty(a));

        using (var com = connection.CreateCommand())
        {
            com.CommandTimeout = commandTimeout;
            if (transaction != null)
                com.Transaction = transaction;
            foreach (var sql in commands)
            {
                com.CommandText = sql;
                await com.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
