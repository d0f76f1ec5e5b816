using Assemble.Data.Readers;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;

namespace FenleNo.Interfaces
{
    /// <summary>
    /// Provides services related to creating takeoffs from queries on data
    /// </summary>
    public interface ITakeoffQueryService
    {
        /// <summary>
        /// Synchronous form of GetColumnCatalogAsync; both return the column catalog for a single
        /// model version.
        /// </summary>
        IModelVersionColumnCatalog GetColumnCatalog(ModelVersion modelVersion);
        /// <summary>
        /// The cancellation token defaults to none, so callers that omit it cannot stop the catalog
        /// load.
        /// </summary>
        Task<IModelVersionColumnCatalog> GetColumnCatalogAsync(ModelVersion modelVersion, CancellationToken cancellation = default);
        /// <summary>
        /// Returns the objects of the version as a lazy sequence; callers that enumerate it twice
        /// may query twice.
        /// </summary>
        IEnumerable<AssembleObject> GetObjects(ModelVersion modelVersion);
        /// <summary>
        /// Gets the <see cref="TakeoffGroup">Groups</see> for <paramref name="query"/> in <paramref name="modelVersion"/>
        /// </summary>
        /// <param name="query">The query holding the grouping values</param>
        /// <param name="modelVersion">The model for the objects that compose the takeoff</param>
        /// <returns>IEnumerable of <see cref="TakeoffGroup">Takeoff Groups</see></returns>
        IEnumerable<TakeoffGroup> GetGroups(Query query, ModelVersion modelVersion);

        /// <summary>
        /// Gets the <see cref="TakeoffItem">Items</see> for <paramref name="query"/> in <paramref name="modelVersion"/>
        /// </summary>
        /// <param name="query">The query holding the grouping and ordering values</param>
        /// <param name="modelVersion">The model for the objects that compose the takeoff</param>
        /// <returns>An IEnumerable of <see cref="TakeoffItem">TakeoffItems</see> of Takeoff for <paramref name="query"/> in <paramref name="modelVersion"/>.</returns>
        IEnumerable<TakeoffItem> GetItemsForGroup(Query query, ModelVersion modelVersion);

        /// <summary>
        /// Gets the child <see cref="TakeoffDetail"/> for <paramref name="query"/> in <paramref name="modelVersion"/>
        /// </summary>
        /// <param name="query">The query holding the grouping, detail, and ordering values</param>
        /// <param name="modelVersion">The Model for the objects that comprise the takeoff</param>
        /// <returns>An IEnumerable of <see cref="TakeoffDetail">TakeoffDetails</see> of a Takeoff for <paramref name="query"/> in <paramref name="modelVersion"/>.</returns>
        IEnumerable<TakeoffDetail> GetDetailsForInstance(Query query, ModelVersion modelVersion);

        /// <summary>
        /// Kept only for existing callers; the assemblyCodeDepth argument duplicates what the
        /// single-argument overload works out from the version itself.
        /// </summary>
        [Obsolete("Do not use this method! Instead use GetGroupableProperties(model version).  that includes assembly code levels")]
        Dictionary<string, string> GetGroupableProperties(ModelVersion modelVersion, int assemblyCodeDepth);
        /// <summary>
        /// Works from an already built federated catalog, so the caller owns building it once and
        /// reusing it across versions; maxAssemblyCodeDepth caps the assembly code levels offered.
        /// </summary>
        Dictionary<string, string> GetGroupableProperties(FederatedColumnCatalog columnCatalog,
            Datasource commonDatasource, int maxAssemblyCodeDepth);
        /// <summary>
        /// Same as the depth overload, except the assembly code depth is taken from
        /// firstModelVersion instead of being passed in.
        /// </summary>
        Dictionary<string, string> GetGroupableProperties(FederatedColumnCatalog columnCatalog,
            Datasource commonDatasource, ModelVersion firstModelVersion);
        /// <summary>
        /// Accepts any number of version pairs through params; the result is keyed by property
        /// name.
        /// </summary>
        Dictionary<string, string> GetGroupableProperties(params ModelVersionPair[] versionPairs);
        /// <summary>
        /// Preferred overload, because the assembly code levels are derived from the version rather
        /// than supplied by the caller.
        /// </summary>
        Dictionary<string, string> GetGroupableProperties(ModelVersion modelVersion);
        /// <summary>
        /// Same keys as GetGroupableProperties, but each value is full PropertyMetadata instead of
        /// a display string.
        /// </summary>
        Dictionary<string, PropertyMetadata> GetGroupablePropertiesMetadata(ModelVersion modelVersion);
        /// <summary>
        /// Asynchronous form of GetGroupablePropertiesMetadata with no cancellation token, so the
        /// query runs to completion once started.
        /// </summary>
        Task<Dictionary<string, PropertyMetadata>> GetGroupablePropertiesMetadataAsync(ModelVersion modelVersion);
        /// <summary>
        /// Lets the caller fix the assembly code depth instead of having it derived from the
        /// version.
        /// </summary>
        Dictionary<string, PropertyMetadata> GetGroupablePropertiesMetadata(ModelVersion modelVersion, int assemblyCodeDepth);
        /// <summary>
        /// Asynchronous form of the depth overload; it also takes no cancellation token.
        /// </summary>
        Task<Dictionary<string, PropertyMetadata>> GetGroupablePropertiesMetadataAsync(ModelVersion modelVersion, int assemblyCodeDepth);
        /// <summary>
        /// Unlike the groupable set, this covers every available property, including ones that
        /// cannot be grouped on.
        /// </summary>
        Dictionary<string, string> GetAvailableProperties(ModelVersion modelVersion);
        /// <summary>
        /// Gets a distinct list of properties available on the objects in <paramref name="modelVersion"/>
        /// </summary>
        /// <param name="modelVersion">The Model for the objects considered</param>
        /// <returns>The <see cref="PropertyMetadata" /> for the properties available on the objects in <paramref name="modelVersion"/>.</returns>
        IEnumerable<PropertyMetadata> GetColumnProperties(ModelVersion modelVersion);
        /// <summary>
        /// Asynchronous form of GetColumnProperties; passing a token lets a caller abandon the
        /// metadata read.
        /// </summary>
        Task<IEnumerable<PropertyMetadata>> GetColumnPropertiesAsync(ModelVersion modelVersion,
            CancellationToken cancellation = default);

        /// <summary>
        /// Gets a distinct list of properties available on the objects in <paramref name="modelVersion" />. 
        /// </summary>
        /// <param name="modelVersion">The Model for the objects considered.</param>
        /// <param name="columnNames">The names of the columns for which to return <see cref="PropertyMetadata" />. Default is null.</param>
        /// <returns>The <see cref="PropertyMetadata" /> for the properties available on the objects in <paramref name="modelVersion" />.</returns>
        IEnumerable<PropertyMetadata> GetPropertyMetadata(ModelVersion modelVersion,
            IEnumerable<string> columnNames);

        /// <summary>
        /// Overload with no column filter, so metadata for every column is returned.
        /// </summary>
        IEnumerable<PropertyMetadata> GetPropertyMetadata(ModelVersion modelVersion);
        /// <summary>
        /// When confirmUnitCost is true, unit cost columns are checked as well; it defaults to
        /// false.
        /// </summary>
        IEnumerable<PropertyMetadata> GetPropertyMetadata(ModelVersion modelVersion,
            IEnumerable<FilterRule> filters, bool confirmUnitCost = false);
        /// <summary>
        /// Asynchronous form of the filter overload; confirmUnitCost also defaults to false here.
        /// </summary>
        Task<IEnumerable<PropertyMetadata>> GetPropertyMetadataAsync(ModelVersion modelVersion,
            IEnumerable<FilterRule> filters, bool confirmUnitCost = false);

        /// <summary>
        /// Builds one hierarchy across any number of versions; with no expand level only the first
        /// level is returned.
        /// </summary>
        IEnumerable<DynamicPropertiesObject> GetTakeoffHierarchy(Query query, params ModelVersion[] modelVersions);

        /// <summary>
        /// Pair-based form for comparisons, where each pair supplies a primary and a secondary
        /// version.
        /// </summary>
        IEnumerable<DynamicPropertiesObject> GetTakeoffHierarchy(Query query, params ModelVersionPair[] versionPairs);

        /// <summary>
        /// Gets a takeoff hierarchy where the expand-level indicates which groups should be expanded using nodePaths
        /// </summary>
        /// <param name="query">The Query for the Takeoff</param>
        /// <param name="expandLevel">The number of levels to expand (ZERO based like the tree breadcrumb!!!!).  
        /// When non-null, this method will use <see cref="ITakeoffTreeEvaluator"/> to get only the <paramref name="nodepaths" /> that lead to the expand-level.</param>
        /// <param name="nodepaths"> An IList of Lists of strings.  The list is an enumeration of the selected values in the tree breadcrumb.
        /// The order in the list should be "drij" where each character is the first letter or each grouping value value.
        /// The tree breadcrumb displays the values as "j{assembly code}, d{discipline}, r{room?}, j{junk?}.</param>
        /// <param name="modelVersions">The ModelVersions for the objects to query</param>
        /// <returns>An enumeration of <see cref="DynamicPropertiesObject" />. 
        /// Children are not populated on the <see cref="DynamicPropertiesObject.Children"/> property.
        /// See <seealso cref="GetTakeoffHierarchyAsync"/> details to populate the Children</returns>
        IEnumerable<DynamicPropertiesObject> GetTakeoffHierarchy(Query query, int? expandLevel,
            IList<List<string>> nodepaths, params ModelVersion[] modelVersions);

        /// <summary>
        /// Get a takeoff structure for the asynchronous reading and populating of the hierarchy in a tree
        /// </summary>
        /// <param name="query">The query for the Takeoff</param>
        /// <param name="expandLevel">The zero-based level at which nodes should be expanded.  Null to see only the first level (no children).  At most, this 
        /// should be one less than the number of columns grouped to ensure that there are no grouping nodes that don't have children</param>
        /// <param name="nodepaths">A tree-like list of lists representing the grouping path to expand to dictated by <see cref="ITakeoffTreeEvaluator"/>; indexed by level</param>
        /// <param name="cancellation">An optional cancellation token to stop the re-population of the tree</param>
        /// <param name="modelVersions">The versions to compose into a single view</param>
        /// <returns>A tree of properties that mimics the groupings of the Takeoff based on the query</returns>
        Task<IEnumerable<DynamicPropertiesObject>> GetTakeoffHierarchyAsync(Query query, int? expandLevel,
            IList<List<string>> nodepaths, CancellationToken cancellation, params ModelVersion[] modelVersions);
        
        /// <summary>
        /// Two-version comparison hierarchy; a null expandLevel returns only the top grouping
        /// level.
        /// </summary>
        IEnumerable<DynamicPropertiesObject> GetTakeoffHierarchy(Query query,
            ModelVersion primaryModelVersion, ModelVersion secondaryModelVersion, int? expandLevel = null);

        /// <summary>
        /// Since expandLevel is optional and versionPairs is params, both overloads at 84 and 118
        /// match a call like (query, pair); check which one is bound before changing either
        /// signature.
        /// </summary>
        IEnumerable<DynamicPropertiesObject> GetTakeoffHierarchy(Query query, int? expandLevel = null,
            params ModelVersionPair[] versionPairs);

        /// <summary>
        /// Asynchronous form of the pair hierarchy; it takes no cancellation token.
        /// </summary>
        Task<IEnumerable<DynamicPropertiesObject>> GetTakeoffHierarchyAsync(Query query, int? expandLevel = null,
            params ModelVersionPair[] versionPairs);
        /// <summary>
        /// A null objectId covers every object in the version; otherwise only that object's values
        /// are returned. Null filters means no filtering.
        /// </summary>
        IEnumerable<string> GetPropertyValues(ModelVersion version, string propertyName, long? objectId = null,
            IEnumerable<FilterRule> filters = null);

        /// <summary>
        /// Asynchronous form of GetPropertyValues with the same defaults for objectId and filters.
        /// </summary>
        Task<IEnumerable<string>> GetPropertyValuesAsync(ModelVersion version, string propertyName, long? objectId = null,
             IEnumerable<FilterRule> filters = null);

        /// <summary>
        /// Gets a Comparison Takeoff grouped by assembly code for the objects in the model revisions in the <paramref name="query"/>
        /// </summary>
        /// <param name="query">A query</param>
        /// <param name="primaryModelVersion">The primary model version for the objects to evaluate</param>
        /// <param name="secondaryModelVersion">The secondary model version for the objects to evaluate</param>
        /// <returns>An Enumerable of <see cref="ComparisonTakeoffItem"/> grouped by assemblycode</returns>
        IEnumerable<ComparisonTakeoffItem> GetCompareItems(Query query, ModelVersion primaryModelVersion,
            ModelVersion secondaryModelVersion);

        /// <summary>
        /// Gets a Comparison Takeoff for a group for the objects in the model revisions in the query
        /// </summary>
        /// <param name="query">A query</param>
        /// <param name="primaryModelVersion">the primary model version for the objects to evaluate</param>
        /// <param name="secondaryModelVersion">the secondary model version for the objects to evaluate</param>
        IEnumerable<ComparisonTakeoffDetail> GetComparisonDetails(Query query, ModelVersion primaryModelVersion,
            ModelVersion secondaryModelVersion);

        /// <summary>
        /// Grouped comparison rows; primary and secondary versions are not interchangeable, because
        /// the comparison runs from primary to secondary.
        /// </summary>
        IEnumerable<ComparisonTakeoffGroup> GetComparisonGroupBy(Query query,
            ModelVersion primaryModelVersion,
            ModelVersion secondaryModelVersion);
        /// <summary>
        /// Checks that every grouping column exists in the version before a takeoff is built on it.
        /// </summary>
        bool GroupingValid(TakeoffGrouping grouping, ModelVersion modelVersion);
        /// <summary>
        /// Asynchronous form of GroupingValid.
        /// </summary>
        Task<bool> GroupingValidAsync(TakeoffGrouping grouping, ModelVersion modelVersion);
        /// <summary>
        /// Direction matters here: values are taken from fromVersion and applied to toVersion.
        /// </summary>
        void AlignAssembleProperyValues(ModelVersion fromVersion, ModelVersion toVersion);
        
        /// <summary>
        /// Gets the <see cref="TakeoffInstance">TakeoffInstances</see> of Takeoff for <paramref name="query"/> in <paramref name="modelVersion"/>.
        /// <para>
        /// Use the <paramref name="query" /> parameter <see cref="Query.IndividualObjects"/> filter to remove summing of quantities.
        /// </para>
        /// </summary>
        /// <param name="query">The query holding the ordering values.</param>
        /// <param name="modelVersion">The Model for the objects that comprise the takeoff</param>
        /// <returns>An IEnumerable of <see cref="TakeoffInstance">TakeoffInstances</see> of Takeoff for <paramref name="query"/> in <paramref name="modelVersion"/>.</returns>
        IEnumerable<TakeoffInstance> GetInstancesForItem(Query query, ModelVersion modelVersion);
        /// <summary>
        /// Asynchronous form of GetInstancesForItem; unlike most async methods here, the token is
        /// required.
        /// </summary>
        Task<IEnumerable<TakeoffInstance>> GetInstancesForItemAsync(Query query, ModelVersion modelVersion,
            CancellationToken cancellation);

        /// <summary>
        /// Instance-level comparison between two versions; argument order sets which version counts
        /// as primary.
        /// </summary>
        IEnumerable<ComparisonTakeoffInstance> GetComparisonInstances(Query query,
            ModelVersion primaryModelVersion, ModelVersion secondaryModelVersion);
        /// <summary>
        /// Asynchronous form of GetComparisonInstances; it takes no cancellation token.
        /// </summary>
        Task<IEnumerable<ComparisonTakeoffInstance>> GetComparisonInstancesAsync(Query query,
            ModelVersion primaryModelVersion, ModelVersion secondaryModelVersion);

        /// <summary>
        /// Gets the additional <see cref="PropertyMetadata">PropertyMetadata</see> that should be added as an option in Comparisons based on UI representation.
        /// </summary>
        /// <param name="pairs">The <see cref="ModelVersionPair">ModelVersionPairs</see></param>
        /// <returns>Returns additional <see cref="PropertyMetadata">PropertyMetadata</see> that should be added as an option in Comparisons based on UI representation.</returns>
        IEnumerable<PropertyMetadata> GetAdditionalComparisonProperties(params ModelVersionPair[] pairs);
        /// <summary>
        /// Asynchronous form of the pair overload; with an empty params array no pairs are
        /// considered.
        /// </summary>
        Task<IEnumerable<PropertyMetadata>> GetAdditionalComparisonPropertiesAsync(
            params ModelVersionPair[] pairs);

        /// <summary>
        /// Gets the additional <see cref="PropertyMetadata">PropertyMetadata</see> that should be added as an option in Comparisons based on UI representation.
        /// </summary>
        /// <param name="primaryModelVersion">The primary <see cref="ModelVersion">ModelVersion</see></param>
        /// <param name="secondaryModelVersion">The secondary <see cref="ModelVersion">ModelVersion</see></param>
        /// <returns>Returns additional <see cref="PropertyMetadata">PropertyMetadata</see> that should be added as an option in Comparisons based on UI representation.</returns>
        IEnumerable<PropertyMetadata> GetAdditionalComparisonProperties(ModelVersion primaryModelVersion,
            ModelVersion secondaryModelVersion);

        /// <summary>
        /// Gets a distinct list of properties available on the objects in <paramref name="primaryModelVersion" />, <paramref name="secondaryModelVersion" />. 
        /// </summary>
        /// <param name="primaryModelVersion">The primary Model version for the objects considered.</param>
        /// <param name="secondaryModelVersion">The secondary model version for the objects considered.</param>
        /// <param name="columnNames">The names of the columns for which to return <see cref="PropertyMetadata" />. Default is null.</param>
        /// <returns>A list of <see cref="PropertyMetadata" /> for the given query, filtering keys by <paramref name="columnNames"/> and ordering by <paramref name="columnNames"/>.</returns>
        IEnumerable<PropertyMetadata> GetComparisonMetadata(ModelVersion primaryModelVersion,
            ModelVersion secondaryModelVersion, IEnumerable<string> columnNames);

        /// <summary>
        /// Pair-based form; the order of columnNames sets the order of the metadata returned.
        /// </summary>
        IEnumerable<PropertyMetadata> GetComparisonMetadata(IEnumerable<string> columnNames,
            params ModelVersionPair[] pairs);

        /// <summary>
        /// Gets a distinct list of properties available on the objects in <paramref name="primaryModelVersion" />, <paramref name="secondaryModelVersion" />. 
        /// </summary>
        /// <param name="primaryModelVersion">The primary Model version for the objects considered.</param>
        /// <param name="secondaryModelVersion">The secondary model version for the objects considered.</param>
        /// <param name="columnNames">The names of the columns for which to return <see cref="PropertyMetadata" />. Default is null.</param>
        /// <returns>A list of <see cref="PropertyMetadata" /> for the given query, filtering keys by <paramref name="columnNames"/> and ordering by <paramref name="columnNames"/>.</returns>
        IEnumerable<PropertyMetadata> GetComparisonMetadata(ModelVersion primaryModelVersion,
            ModelVersion secondaryModelVersion, IEnumerable<FederatedColumn> columnNames);

        /// <summary>
        /// Same as the string overload but keyed by FederatedColumn, which identifies columns
        /// across federated versions.
        /// </summary>
        IEnumerable<PropertyMetadata> GetComparisonMetadata(IEnumerable<FederatedColumn> columnNames,
            params ModelVersionPair[] pairs);
        /// <summary>
        /// Asynchronous form of the FederatedColumn comparison metadata.
        /// </summary>
        Task<IEnumerable<PropertyMetadata>> GetComparisonMetadataAsync(IEnumerable<FederatedColumn> columnNames,
            params ModelVersionPair[] pairs);
        /// <summary>
        /// Merges the column catalogs of all the given versions into one, so a single view can span
        /// several models.
        /// </summary>
        FederatedColumnCatalog GetFederatedColumnCatalog(IEnumerable<ModelVersion> modelVersions);
        /// <summary>
        /// Returns metadata in the order of columnNames, with quantities converted through
        /// unitService.
        /// </summary>
        IList<PropertyMetadata> GetOrderedMetadataWithConversion(
            FederatedColumnCatalog federatedColumnCatalog,
            IList<string> columnNames,
            IUnitService unitService);

        /// <summary>
        /// FederatedColumn overload of GetOrderedMetadataWithConversion.
        /// </summary>
        IList<PropertyMetadata> GetOrderedMetadataWithConversion(
            FederatedColumnCatalog federatedColumnCatalog, IList<FederatedColumn> columnNames,
            IUnitService unitService);
        /// <summary>
        /// Same ordering as the conversion overloads, but units are left unconverted.
        /// </summary>
        IList<PropertyMetadata> GetOrderedMetadata(FederatedColumnCatalog federatedColumnCatalog,
            IList<string> columnNames);
        /// <summary>
        /// FederatedColumn overload of GetOrderedMetadata; no unit conversion is applied.
        /// </summary>
        IList<PropertyMetadata> GetOrderedMetadata(FederatedColumnCatalog federatedColumnCatalog,
            IList<FederatedColumn> columns);
        /// <summary>
        /// The query built from the view is handed back through the out parameter so the caller can
        /// reuse it.
        /// </summary>
        IEnumerable<TakeoffInstance> GetViewInstances(FederatedView view, List<ModelVersion> versions,
            IAssemblyCodeService assemblyCodeService, IUnitService unitService, out Query query);
        /// <summary>
        /// Asynchronous form; an async method cannot have out parameters, so the built query comes
        /// back in a tuple instead.
        /// </summary>
        Task<(IEnumerable<TakeoffInstance> instances, Query query)> GetViewInstancesAsync(FederatedView view, List<ModelVersion> versions,
            IAssemblyCodeService assemblyCodeService, IUnitService unitService, CancellationToken cancellation);
        /// <summary>
        /// Collects instances for the query across every version in the list.
        /// </summary>
        IEnumerable<TakeoffInstance> GetInstances(Query query, List<ModelVersion> versions);
        /// <summary>
        /// Asynchronous form of GetInstances; the token lets the caller abandon the read.
        /// </summary>
        Task<IEnumerable<TakeoffInstance>> GetInstancesAsync(Query query, List<ModelVersion> versions, CancellationToken cancellation);
        /// <summary>
        /// Retrieves TakeoffInstances for a request to the DAL using the query where the query is primarily a by-pass of the entire model
        /// </summary>
        Task<IEnumerable<TakeoffInstance>> GetEntityRequestDataAsync(List<ModelVersion> versions, Query query, List<long> sourceIds, CancellationToken cancellation);
    }
}
