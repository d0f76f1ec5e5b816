/*
 * Reports whether a named column in a model version's catalog is marked as a quantity.
 */
using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;

namespace Assemble.Data.Readers;

public static class ModelVersionColumnCatalogExtensions
{
    public static bool IsQuantity(this IModelVersionColumnCatalog columnCatalog, string columnName)
    {
        // Missing names yield false; metadata of another type makes the cast throw.
        return columnCatalog.MetadataDictionary.TryGetValue(columnName, out var metadata) && ((LightweightPropertyMetadata)metadata).IsQuantity;
    }
}
