/*
 * Base class for streaming rows from an IDataReader into a schema-qualified table. Create chooses
 * the implementation from the DatabaseType and turns its two flags into SqlBulkCopyOptions on the
 * SQL Server inserter. Any other database type throws NotSupportedException. InsertAsync takes an
 * open connection and an optional transaction, and the inserter is disposed by its caller.
 */
using Assemble.Data.Core.SqlServer;
using Assemble.Data.SqlBuilder;
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace Assemble.Data.Core;

public abstract class BulkInserter : IDisposable
{
    public static BulkInserter Create(DatabaseType type, bool keepIdentity = false, bool fireTriggers = true)
    {
        switch (type)
        {
            case DatabaseType.SqlServer:
                {
                    // Flags are ORed onto Default, so Create(SqlServer) gives FireTriggers only
                    // and Create(SqlServer, true, false) gives KeepIdentity only. KeepIdentity
                    // keeps identity values from the source, and FireTriggers makes the table's
                    // insert triggers run.
                    var options = SqlBulkCopyOptions.Default;
                    if (keepIdentity)
                    {
                        options |= SqlBulkCopyOptions.KeepIdentity;
                    }
                    if (fireTriggers)
                    {
                        options |= SqlBulkCopyOptions.FireTriggers;
                    }

                    return new SqlBulkInserter
                    {
                        Options = options
                    };
                }
            default:
                throw new NotSupportedException($"{nameof(BulkInserter)} does not support {Enum.GetName(typeof(DatabaseType), type)}.");
        }
    }

    public abstract void Dispose();
    public abstract Task InsertAsync(
        DbConnection connection,
        string schemaName,
        string tableName,
        IDataReader reader,
        DbTransaction transaction,
        CancellationToken cancellationToken);
}
