/*
 * Base class for bulk-inserting DataTreeCode entities over a SqlConnection, optionally inside a
 * transaction. Create maps a DatabaseType to an implementation. SqlServer yields a
 * SqlBulkDataTreeCodeInserter, and any other value throws NotSupportedException naming the type.
 * The result is IDisposable, so the caller disposes it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Data.Core.SqlServer;
using Assemble.Data.SqlBuilder;
using Assemble.Domain.Entities;

namespace Assemble.Data.Core;

public abstract class BulkDataTreeCodeInserter : IDisposable
{
    public static BulkDataTreeCodeInserter Create(DatabaseType type)
    {
        switch (type)
        {
            case DatabaseType.SqlServer:
                {
                    return new SqlBulkDataTreeCodeInserter();
                }
            default:
                throw new NotSupportedException($"{nameof(BulkDataTreeCodeInserter)} does not support {Enum.GetName(typeof(DatabaseType), type)}.");
        }
    }

    public abstract void Dispose();

    public abstract Task InsertAsync(SqlConnection connection, IEnumerable<DataTreeCode> dataTreeCodes, IDbTransaction transaction = null, CancellationToken cancellationToken = default);
}
