/*
 * Streams an IDataReader into a named table with SqlBulkCopy, using the configured batch size,
 * timeout and copy options, inside the caller's transaction when one is given.
 */
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace Assemble.Data.Core.SqlServer;

public class SqlBulkInserter : BulkInserter
{
    /// <summary>
    /// Rows sent per batch; Timeout is the bulk copy timeout in seconds.
    /// </summary>
    public int BatchSize { get; set; } = 3000;

    public int Timeout { get; set; } = 90;

    public SqlBulkCopyOptions Options { get; set; } = SqlBulkCopyOptions.Default;

    public override void Dispose()
    {
    }

    public override async Task InsertAsync(DbConnection connection, string schemaName, string tableName, IDataReader reader,
        DbTransaction transaction, CancellationToken cancellationToken)
    {
        if (connection is not SqlConnection sqlConnection)
        {
            throw new System.ArgumentException("Must be of type SqlConnection", nameof(connection));
        }
        var sqlTransaction = transaction as SqlTransaction;
        if (transaction != null && sqlTransaction == null)
        {
            throw new System.ArgumentException("Must be of type SqlTransaction or null", nameof(transaction));
        }

        using var bulkCopy = new SqlBulkCopy(sqlConnection, Options, sqlTransaction);
        // Schema and table are each wrapped in brackets, giving for example
        // [dbo].[#TempDataTreeCode].
        bulkCopy.DestinationTableName = $"[{schemaName}].[{tableName}]";
        bulkCopy.BatchSize = BatchSize;
        bulkCopy.BulkCopyTimeout = Timeout;
        // Each reader field maps to the destination column of the same name, so every field name
        // must exist in the destination.
        for (int i = 0, l = reader.FieldCount; i < l; i++)
        {
            var field = reader.GetName(i);
            bulkCopy.ColumnMappings.Add(field, field);
        }
        await bulkCopy.WriteToServerAsync(reader, cancellationToken).ConfigureAwait(false);
        bulkCopy.Close();
    }
}
