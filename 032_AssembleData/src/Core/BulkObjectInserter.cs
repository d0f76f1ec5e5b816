/*
 * Base class for bulk-inserting rows, each given as a list of column metadata and value pairs,
 * into a model version and returning a list of long values. Create picks the SQL Server
 * implementation, and any other database type throws NotSupportedException.
 * CheckAutogenerateSourceId tells whether every row leaves SourceId unset.
 */
using Assemble.Common.Extensions;
using Assemble.Data.Core.SqlServer;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Domain.Entities;
using Assemble.Data.SqlBuilder;

namespace Assemble.Data.Core;

public abstract class BulkObjectInserter : IDisposable
{
    public static BulkObjectInserter Create(DatabaseType type)
    {
        switch (type)
        {
            case DatabaseType.SqlServer:
                {
                    return new SqlBulkObjectInserter();
                }
            default:
                throw new NotSupportedException($"{nameof(BulkObjectInserter)} does not support {Enum.GetName(typeof(DatabaseType), type)}.");
        }
    }

    /// <summary>
    /// Returns true when every row has SourceId null or 0, or has no SourceId pair at all, since
    /// FirstOrDefault then yields a default tuple whose value is null. An empty list also gives
    /// true. Equals(0) compares with a boxed int, so a value held as long 0 does not count as zero.
    /// </summary>
    public static bool CheckAutogenerateSourceId(IList<IList<(LightweightPropertyMetadata, object)>> objectsToInsert)
    {
        return objectsToInsert.All(r =>
        {
            var sourceIdRw = r.FirstOrDefault(t => t.Item1.ColumnName == "SourceId");

            return sourceIdRw.Item2 == null || sourceIdRw.Item2.Equals(0);
        });
    }

    public abstract void Dispose();

    public abstract Task<List<long>> InsertAsync(DbConnection connection, ModelVersion modelVersion, IList<IList<(LightweightPropertyMetadata property, object value)>> objectsToInsert, bool isSequencing = false, DbTransaction transaction = null, CancellationToken cancellationToken = default);
}
