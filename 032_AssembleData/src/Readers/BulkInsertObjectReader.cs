/*
 * Base for bulk-copy readers that expose a target table name and the property names they carry.
 * Its factory accepts any DbConnection but only proceeds with a SqlConnection, delegating to
 * SqlBulkInsertObjectReader.
 */
using System.Data.Common;
using System.Data.SqlClient;
using Assemble.Data.Readers.SqlServer;
using Assemble.Domain.Entities;

namespace Assemble.Data.Readers;

/// <summary>
/// Reader over object rows for a bulk copy into a model version's Data or Quantity table.
/// </summary>
public abstract class BulkInsertObjectReader : DataReaderBase
{
    public abstract string TableName { get; }

    public abstract IEnumerable<string> Properties { get; }

    public static Task<BulkInsertObjectReader> CreateAsync(
        DbConnection connection,
        ModelVersion modelVersion,
        IList<IList<(LightweightPropertyMetadata, object)>> items,
        IList<long> sourceIds,
        bool isQuantity,
        DbTransaction transaction = null,
        IList<long> sequenceNumbers = null,
        CancellationToken cancellationToken = default)
    {
        // Any other connection type, or null, throws NotSupportedException; for null the message
        // names no type. The transaction is cast to SqlTransaction, so a null transaction passes
        // through and any other type throws InvalidCastException.
        if (connection is not SqlConnection sqlConnection)
            throw new NotSupportedException($"Bulk insert is not supported on {connection?.GetType().Name}");

        return SqlBulkInsertObjectReader.CreateAsync(sqlConnection, modelVersion, items, sourceIds, isQuantity,
            (SqlTransaction)transaction, sequenceNumbers, cancellationToken);
    }
}
