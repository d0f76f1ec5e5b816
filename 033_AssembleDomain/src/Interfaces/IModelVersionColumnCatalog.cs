/*
 * Describes one model version's columns and property metadata in two layers. The lightweight layer
 * reports whether metadata is loaded, offers an async loader that takes a cancellation token, and
 * exposes lightweight metadata records. The full catalog adds model identity (schema, version,
 * model and project ids, datasource, name), metadata grouped into name-keyed dictionaries, scoped
 * quantity lookups, project units and a unique-id provider.
 */
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using System.Collections.Generic;

namespace Assemble.Domain.Interfaces
{
    public interface ILightweightModelVersionColumnCatalog
    {
        bool IsMetadataLoaded { get; }
        System.Threading.Tasks.Task EnsureMetadataLoadedAsync(System.Threading.CancellationToken cancellationToken);

        System.Collections.Generic.IEnumerable<LightweightPropertyMetadata> Metadata { get; }
    }
    public interface IModelVersionColumnCatalog : ILightweightModelVersionColumnCatalog
    {
        string Schema { get; }
        int ModelVersionId { get; }
        Datasource Datasource { get; }
        int ModelId { get; }
        int ProjectId { get; }
        string ModelName { get; }

        bool IsMergedModel { get; }

        /// <summary>
        /// This redeclares Metadata with PropertyMetadata elements and hides the base member of the
        /// same name. A reference typed as the lightweight interface therefore reaches the
        /// lightweight sequence, and an implementer has to supply both.
        /// </summary>
        System.Collections.Generic.IEnumerable<PropertyMetadata> Metadata { get; }
        Dictionary<string, PropertyMetadata> QuantityMetadata { get; }
        Dictionary<string, PropertyMetadata> QuantityMetadataWithCurrency { get; }
        Dictionary<string, PropertyMetadata> DataMetadata { get; }

        IDictionary<string, AssemblePropertyMetadata> AssembleMetadata { get; }

        IEnumerable<AssemblePropertyMetadata> AssembleDataTreeMetadata { get; }

        Dictionary<string, DataTreeLevel> DataTreeLevelDictionary { get; }

        IDictionary<string, PropertyMetadata> MetadataDictionary { get; }


        /// <summary>
        /// The two overloads accept plain column names or FederatedColumn values; each returns the
        /// matching PropertyMetadata.
        /// </summary>
        IEnumerable<PropertyMetadata> GetMetadata(IEnumerable<string> columns);
        IEnumerable<PropertyMetadata> GetMetadata(IEnumerable<FederatedColumn> columns);

        Dictionary<string, string> GetStringColumnMetadata();

        Dictionary<string, PropertyMetadata> GetColumnMetadata();
        IEnumerable<MatchedInstancePropertyOverride> GetMatchedInstancePropertyOverrides(string actualPropertyName);

        Dictionary<string, PropertyMetadata> UtilizedTakeoffQuantityMetadata { get; }

        /// <summary>
        /// Both overloads return dictionaries keyed by string. One of them also takes extra column
        /// names.
        /// </summary>
        Dictionary<string, PropertyMetadata> ScopedQuantityData(IEnumerable<string> additionalColumns);
        Dictionary<string, PropertyMetadata> ScopedQuantityData();

        Dictionary<string, PropertyMetadata> ScopedNonQuantityNumericData(IEnumerable<string> additionalColumns);

        IEnumerable<Entities.Schema.ColumnInfo> AssemblyCodeCustomColumns { get; }

        Dictionary<int, Unit> ProjectUnits { get; }


        /// <summary>
        /// sourceDocumentId defaults to 0. The result is a list of long and string pairs.
        /// </summary>
        List<System.Tuple<long, string>> GetReferenceInstances(string referencedCategoryName, long sourceDocumentId = 0);

        bool HasInstanceColors { get;  }
        bool HasSourceColumnCatalog { get;  }
        bool HasSourceColumnCatalogLookup { get; }
        bool UseSourceColumnCatalog(Entities.Takeoff.Query query);

        IUniqueIdProvider UniqueIdProvider { get; }

        /// <summary>
        /// Original has the same interface type, so one catalog can refer to another.
        /// </summary>
        IModelVersionColumnCatalog Original { get; }
        IEnumerable<string> PossibleInheritedColumns(IEnumerable<string> columns);
    }
}
