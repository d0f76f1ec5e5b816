/*
 * Builds AssembleObject entities from query results, either from a live data reader or from rows
 * already turned into name-to-value dictionaries. The reader overloads let DynamicPropertiesReader
 * walk the rows and receive each row's property collection through a callback. The dictionary
 * overloads loop over the rows themselves and ask it for one row's properties at a time. Every
 * path then applies the same finishing steps: the Id comes from SourceId, a negative TypeId is
 * cleared to null, and TakeoffProperty is copied from the TakeoffQuantity property.
 */
using System.Data;
using System.Data.Common;
using Assemble.Domain.Entities;

namespace Assemble.Data.Readers;

/// <summary>
/// Reads the AssembleObjectVw from a data reader.
/// </summary>
public partial class AssembleObjectReader : IReader
{
    /// <summary>
    /// Reads the AssembleObjectVw from the data reader.
    /// </summary>
    internal static IEnumerable<AssembleObject> Read(IDataReader reader, Dictionary<string, PropertyMetadata> quantityMetadata)
    {
        var results = new List<AssembleObject>();
        // The ordinal is looked up once, before any row is read; when it is -1 the SourceId column
        // counts as absent and every object gets Id 0.
        var sourceIdOridinal = reader.ColumnOrdinal("SourceId");

        // The callback runs once per row while the reader is still positioned on that row, which
        // is why GetInt64 can read SourceId from the same reader inside it.
        DynamicPropertiesReader.ReadAll(reader, 0, quantityMetadata, null, propertyCollection => {
            var breakdownStructureObject = new AssembleObject()
            {
                Id = sourceIdOridinal > -1 ? reader.GetInt64(sourceIdOridinal) : 0,
                Properties = propertyCollection
            };
            // A negative TypeId is cleared, so a row with TypeId -1 ends up with a null TypeId
            // rather than the negative number.
            if (breakdownStructureObject["TypeId"].Value < 0)
                breakdownStructureObject["TypeId"].Value = null;
            breakdownStructureObject.TakeoffProperty = breakdownStructureObject["TakeoffQuantity"].Value;
            results.Add(breakdownStructureObject);
        });

        return results;
    }

    /// <summary>
    /// Reads the AssembleObjectVw from the data reader.
    /// </summary>
    internal static async Task ReadAsync(DbDataReader reader, Dictionary<string, PropertyMetadata> quantityMetadata, Action<AssembleObject> callback, CancellationToken cancellationToken = default)
    {
        var sourceIdOridinal = reader.ColumnOrdinal("SourceId");
        
        // Unlike the synchronous overload, nothing is collected here; each object goes to the
        // caller's callback as soon as it is built, and the token is passed on to the row loop.
        await DynamicPropertiesReader.ReadAllAsync(reader, 0, quantityMetadata, null, propertyCollection =>
        {
            var breakdownStructureObject = new AssembleObject()
            {
                Id = sourceIdOridinal > -1 ? reader.GetInt64(sourceIdOridinal) : 0,
                Properties = propertyCollection
            };
            if (breakdownStructureObject["TypeId"].Value < 0)
                breakdownStructureObject["TypeId"].Value = null;
            breakdownStructureObject.TakeoffProperty = breakdownStructureObject["TakeoffQuantity"].Value;
            callback(breakdownStructureObject);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the AssembleObjectVw from the enumerable dictionaries.
    /// </summary>
    internal static IEnumerable<AssembleObject> Read(IEnumerable<IDictionary<string, object>> rows, Dictionary<string, PropertyMetadata> quantityMetadata, Dictionary<string, PropertyMetadata> dataMetadata = default)
    {
        var results = new List<AssembleObject>();

        foreach (var row in rows)
        {
            // A row with no SourceId key gets -1, whereas the data reader overloads use 0 when the
            // column is missing.
            if (!row.TryGetValue("SourceId", out var sourceId))
                sourceId = -1;

            var breakdownStructureObject = new AssembleObject()
            {
                Id = sourceId,
                Properties = DynamicPropertiesReader.Read(row, quantityMetadata, dataMetadata)
            };
            if (breakdownStructureObject["TypeId"].Value < 0)
                breakdownStructureObject["TypeId"].Value = null;
            breakdownStructureObject.TakeoffProperty = breakdownStructureObject["TakeoffQuantity"].Value;
            results.Add(breakdownStructureObject);
        }

        return results;
    }

    /// <summary>
    /// Reads the AssembleObjectVw from the enumerable dictionaries.
    /// </summary>
    internal static async Task<IEnumerable<AssembleObject>> ReadAsync(IEnumerable<IDictionary<string, object>> rows, Dictionary<string, PropertyMetadata> quantityMetadata, Dictionary<string, PropertyMetadata> dataMetadata = default)
    {
        var results = new List<AssembleObject>();

        foreach (var row in rows)
        {
            if (!row.TryGetValue("SourceId", out var sourceId))
                sourceId = -1;

            var breakdownStructureObject = new AssembleObject()
            {
                Id = sourceId,
                Properties = await DynamicPropertiesReader.ReadAsync(row, quantityMetadata, dataMetadata)
            };
            if (breakdownStructureObject["TypeId"].Value < 0)
                breakdownStructureObject["TypeId"].Value = null;
            breakdownStructureObject.TakeoffProperty = breakdownStructureObject["TakeoffQuantity"].Value;
            results.Add(breakdownStructureObject);
        }

        return results;
    }
}
