/*
 * Create wraps a Moq mock of IModelVersionColumnCatalog whose set-up members all come from one
 * metadata array, and Text and Quantity build the two kinds of PropertyMetadata that callers pass
 * in. Metadata flagged IsQuantity feeds the quantity members through one shared dictionary, and
 * the rest feeds DataMetadata. Any member left unset answers through EmptyValues, so the code
 * under test gets empty collections instead of Moq's defaults.
 */
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using Moq;
using Type = System.Type;

namespace Assemble.Tests.Data;

/// <summary>
/// A column catalog of one model version schema built from metadata alone, so the SQL writers run without a database.
/// </summary>
internal static class DataTestCatalog
{
    /// <summary>
    /// PropertyName, ColumnName and Display all take the given name, with string aggregation.
    /// </summary>
    internal static PropertyMetadata Text(string name) =>
        new() { PropertyName = name, ColumnName = name, Display = name, DataType = "string", AggregationRule = AggregationRule.String };

    /// <summary>
    /// Uses the quantity data type and the Summed aggregation rule.
    /// </summary>
    internal static PropertyMetadata Quantity(string name) =>
        new() { PropertyName = name, ColumnName = name, Display = name, DataType = "quantity", AggregationRule = AggregationRule.Summed };

    internal static IModelVersionColumnCatalog Create(int modelVersionId, params PropertyMetadata[] metadata)
    {
        // ToDictionary throws on a duplicate PropertyName, so each name may appear only once in
        // the array.
        var quantities = metadata.Where(m => m.IsQuantity).ToDictionary(m => m.PropertyName);
        // Members not set up below get their values from EmptyValues rather than from Moq's
        // default provider.
        var catalog = new Mock<IModelVersionColumnCatalog> { DefaultValueProvider = new EmptyValues() };
        // The schema name follows the id: 7 gives ModelVersion7.
        catalog.SetupGet(c => c.Schema).Returns($"ModelVersion{modelVersionId}");
        catalog.SetupGet(c => c.ModelVersionId).Returns(modelVersionId);
        catalog.SetupGet(c => c.ModelName).Returns("Tower's model");
        catalog.SetupGet(c => c.UniqueIdProvider).Returns(new DefaultAssembleIdProvider());
        catalog.SetupGet(c => c.Metadata).Returns(metadata);
        catalog.SetupGet(c => c.MetadataDictionary).Returns(metadata.ToDictionary(m => m.PropertyName));
        catalog.SetupGet(c => c.QuantityMetadata).Returns(quantities);
        catalog.SetupGet(c => c.QuantityMetadataWithCurrency).Returns(quantities);
        catalog.SetupGet(c => c.UtilizedTakeoffQuantityMetadata).Returns(quantities);
        catalog.SetupGet(c => c.DataMetadata).Returns(metadata.Where(m => !m.IsQuantity).ToDictionary(m => m.PropertyName));
        catalog.Setup(c => c.ScopedQuantityData(It.IsAny<IEnumerable<string>>())).Returns(quantities);
        catalog.Setup(c => c.ScopedQuantityData()).Returns(quantities);
        // Only columns that are strings and not quantities are included, each mapped to its data
        // type.
        catalog.Setup(c => c.GetStringColumnMetadata()).Returns(metadata.Where(m => m.IsString && !m.IsQuantity).ToDictionary(m => m.PropertyName, m => m.DataType));
        // Keeps array order and skips any requested name that has no metadata.
        catalog.Setup(c => c.GetMetadata(It.IsAny<IEnumerable<string>>())).Returns((IEnumerable<string> names) => metadata.Where(m => names.Contains(m.PropertyName)));
        // The lambda is read when Original is called, so it returns the mock object itself.
        catalog.SetupGet(c => c.Original).Returns(() => catalog.Object);
        return catalog.Object;
    }

    private sealed class EmptyValues : DefaultValueProvider
    {
        protected override object GetDefaultValue(Type type, Mock mock)
        {
            // Generic interfaces get past this check, so the IEnumerable<> and IDictionary<,>
            // cases below can answer them with empty collections.
            if (type == typeof(string) || type.IsInterface && !type.IsGenericType)
                return null;
            if (type.IsArray)
                return Array.CreateInstance(type.GetElementType(), 0);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                return Array.CreateInstance(type.GetGenericArguments()[0], 0);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IDictionary<,>))
                return Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(type.GetGenericArguments()));
            // Any other generic interface has no constructor, so it ends here as null.
            return type.IsValueType || type.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(type) : null;
        }
    }
}
