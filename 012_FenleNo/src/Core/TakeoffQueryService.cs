/*
 * Answers takeoff queries for model versions by passing them to the repository and shaping the
 * metadata that comes back. The property lists build on a version's column catalog: some columns
 * are filtered out, built-in columns are added, and assembly-code and data-tree level columns are
 * expanded to one entry per level, using depths from the repository and the data tree service.
 * Multi-version calls merge each version's catalog into a FederatedColumnCatalog before querying.
 * Most hierarchy, comparison and view-instance calls first copy environment settings onto the
 * caller's Query, so any change made to the query afterwards does not affect that request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Common.Core.Extensions;
using Assemble.Common.Dto;
using Assemble.Data.Interfaces;
using Assemble.Data.Readers;
using Assemble.Data.Scripts;
using Assemble.Data.Scripts.Schema;
using Assemble.Domain;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Auditing;
using Assemble.Domain.Entities.Schema;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Extensions;
using Assemble.Domain.Extensions.Takeoff.SqlExpression;
using Assemble.Domain.Interfaces;
using Assemble.Dto.Contracts.Takeoff;
using FenleNo.Interfaces;
using Constants = Assemble.Domain.Constants;

namespace FenleNo.Core
{
    public partial class TakeoffQueryService : ITakeoffQueryService
    {
        /// <summary>
        /// Every data read and write in this class goes through this repository; it is the only
        /// dependency the constructor null-checks.
        /// </summary>
        private readonly ITakeoffRepository _repository;
        private readonly IProjectService _projectService;
        private readonly IUnitService _unitService;
        /// <summary>
        /// Supplies the code depth of each data tree, which decides how many "Level n" grouping
        /// columns a data-tree column expands into.
        /// </summary>
        private readonly IDataTreeService _dataTreeService;
        /// <summary>
        /// Source of the boolean settings copied onto each Query, such as the curtain-wall ghost
        /// filter and temp-table pivot flags.
        /// </summary>
        private readonly Assemble.Common.Environment.IEnvironmentService _environmentService;
        private readonly IAssemblyCodeService _assemblyCodeService;

        public TakeoffQueryService(
            ITakeoffRepository repository,
            IProjectService projectService,
            IUnitService unitService,
            IDataTreeService dataTreeService,
            Assemble.Common.Environment.IEnvironmentService environmentService,
            IAssemblyCodeService assemblyCodeService)
        {
            // Only the repository is null-checked; the other services are stored as given, so a
            // null one fails only when a method that uses it runs.
            if (repository == null)
                throw new ArgumentNullException("repository");
            _repository = repository;
            _projectService = projectService;
            _unitService = unitService;
            _dataTreeService = dataTreeService;
            _environmentService = environmentService;
            _assemblyCodeService = assemblyCodeService;
        }

        /// <summary>
        /// Synchronous catalog fetch; the multi-version methods pass it as a method group to build
        /// one catalog per version.
        /// </summary>
        public IModelVersionColumnCatalog GetColumnCatalog(ModelVersion modelVersion) =>
            _repository.GetColumnCatalog(modelVersion);

        public IEnumerable<AssembleObject> GetObjects(ModelVersion modelVersion) =>
            _repository.GetAllObjectsForModelVersion(modelVersion);

        public IEnumerable<TakeoffGroup> GetGroups(Query query, ModelVersion modelVersion) =>
            _repository.GetGroupByForModelVersion(query, modelVersion);

        public IEnumerable<TakeoffItem> GetItemsForGroup(Query query, ModelVersion modelVersion) =>
            _repository.GetItemsForGroupBy(query, modelVersion);

        public IEnumerable<TakeoffDetail> GetDetailsForInstance(Query query, ModelVersion modelVersion) =>
            _repository.GetDetailsForInstance(query, modelVersion);

        [NewRelic.Api.Agent.Trace]
        public IEnumerable<TakeoffInstance> GetInstancesForItem(Query query, ModelVersion modelVersion) =>
            _repository.GetInstancesForItem(query, modelVersion);

        [NewRelic.Api.Agent.Trace]
        public async Task<IEnumerable<TakeoffInstance>> GetInstancesForItemAsync(Query query, ModelVersion modelVersion, CancellationToken cancellationToken = default) =>
            await _repository.GetInstancesForItemAsync(query, modelVersion, cancellationToken).ConfigureAwait(false);

        /// <summary>
        /// The one-argument overloads ask the repository for the assembly-code depth, then pass it
        /// on to the overloads that take an explicit depth.
        /// </summary>
        public Dictionary<string, string> GetGroupableProperties(ModelVersion modelVersion) =>
            GetGroupableProperties(modelVersion, _repository.AssemblyCodeDepth(modelVersion));

        public Dictionary<string, PropertyMetadata> GetGroupablePropertiesMetadata(ModelVersion modelVersion) =>
            GetGroupablePropertiesMetadata(modelVersion, _repository.AssemblyCodeDepth(modelVersion));

        /// <summary>
        /// Both the depth and the metadata are awaited, but the data-tree depth lookups inside
        /// still run synchronously.
        /// </summary>
        public async Task<Dictionary<string, PropertyMetadata>> GetGroupablePropertiesMetadataAsync(ModelVersion modelVersion) =>
           await GetGroupablePropertiesMetadataAsync(modelVersion, await _repository.AssemblyCodeDepthAsync(modelVersion));

        /// <summary>
        /// Builds the column list for a version: the catalog metadata, minus TypeId and IsType,
        /// minus the color-overrides column when the project has no instance colors, then four
        /// built-in columns and the assembly-code custom columns.
        /// </summary>
        public IEnumerable<PropertyMetadata> GetColumnProperties(ModelVersion modelVersion)
        {
            var notToShow = new[] {"TypeId", "IsType"};
            IEnumerable<PropertyMetadata> properties = null;
            var columnCatalog = GetColumnCatalog(modelVersion);
            var metadata = columnCatalog.Metadata;
            // The color-overrides column is dropped only when the project reports no instance
            // colors, so a project without colors never offers it as a column.
            if (!_projectService.HasInstanceColors(modelVersion.ProjectId))
            {
                metadata = metadata.Where(x => x.PropertyName != Domain.Constants.ColorOverridesPropertyName);
            }

            // The TypeId/IsType filter runs before the Concat calls, so it never removes a
            // built-in or custom column with the same name.
            var filteredMetadata = metadata.Where(x => !notToShow.Contains(x.PropertyName));
            // These four columns are always appended, whatever the catalog holds, so callers can
            // rely on Name, Quantity, Unit and Model Name being present.
            var builtin = new[]
            {
                new PropertyMetadata() {PropertyName = Constants.NamePropertyName, DataType = "string", Display = "Name"},
                new PropertyMetadata() {PropertyName = Constants.TakeoffQuantity, DataType = "quantity", Display = "Quantity"},
                new PropertyMetadata() {PropertyName = "TakeoffUnit", DataType = "string", Display = "Unit"},
                new PropertyMetadata() {PropertyName = Constants.AssembleModelNameProperty, Display = "Model Name", DataType = "string"}
            };
            // The result is a deferred query that is not materialised. Example: metadata [Area,
            // TypeId, ColorOverrides] with no instance colors yields [Area, Name, Quantity,
            // TakeoffUnit, ModelName, custom columns...]. The custom columns come from a second
            // GetColumnCatalog call, not from the columnCatalog variable above.
            properties =
                filteredMetadata
                .Concat(builtin)
                .Concat(GetColumnCatalog(modelVersion).AssemblyCodeCustomColumns.Select(column =>
                    new PropertyMetadata
                    {
                        PropertyName = column.Name,
                        Display = column.Label,
                        DataType = column.SqlDataType,
                        IsAssemblyCodeProperty = true
                    }));

            return properties;
        }

        [NewRelic.Api.Agent.Trace]
        public async Task<IEnumerable<PropertyMetadata>> GetColumnPropertiesAsync(ModelVersion modelVersion, CancellationToken cancellation = default)
        {
            var notToShow = new[] { "TypeId", "IsType" };
            var columnCatalog = await GetColumnCatalogAsync(modelVersion, cancellation);
            var properties = columnCatalog.Metadata;
            // Awaited after the catalog fetch, so the two lookups run one after the other, not in
            // parallel.
            var hasColors = await _projectService.HasInstanceColorsAsync(modelVersion.ProjectId);
            if (!hasColors)
                properties = properties.Where(x => x.PropertyName != Domain.Constants.ColorOverridesPropertyName);

            var filteredProperties = properties.Where(x => !notToShow.Contains(x.PropertyName));
            var builtin = new[]
            {
                new PropertyMetadata() {PropertyName = Constants.NamePropertyName, DataType = "string", Display = "Name" },
                new PropertyMetadata() {PropertyName = Constants.TakeoffQuantity, DataType = "quantity", Display = "Quantity"},
                new PropertyMetadata() {PropertyName = "TakeoffUnit", DataType = "string", Display = "Unit"},
                new PropertyMetadata() {PropertyName = Constants.AssembleModelNameProperty, Display = "Model Name", DataType = "string"}
            };
            // Custom columns are taken from the same catalog instance used for the metadata; the
            // returned sequence is still deferred.
            var result =
                filteredProperties
                    .Concat(builtin)
                    .Concat(columnCatalog.AssemblyCodeCustomColumns.Select(column =>
                        new PropertyMetadata
                        {
                            PropertyName = column.Name,
                            Display = column.Label,
                            DataType = column.SqlDataType,
                            IsAssemblyCodeProperty = true
                        }));

            return result;
        }

        [NewRelic.Api.Agent.Trace]
        public Dictionary<string, string> GetGroupableProperties(ModelVersion modelVersion, int assemblyCodeDepth)
        {
            // This dictionary is the one that gets mutated and returned, so each call needs a
            // fresh instance from the repository.
            var stringColumns = _repository.GetStringColumnMetadata(modelVersion);

            var columnCatalog = GetColumnCatalog(modelVersion);

            // Maps each data-tree column name to its code depth. DataTreeId.Value throws if an
            // entry has no tree id, and ToDictionary throws if two entries share a column name.
            var depthDict = columnCatalog.AssembleDataTreeMetadata.Select(
                x => new { ColumnName = x.ColumnName, Depth = _dataTreeService.DataTreeCodeDepth(x.DataTreeId.Value)})
                .ToDictionary(x => x.ColumnName, x => x.Depth);
            UpdateGroupableProperties(stringColumns, modelVersion.ModelDatasource, assemblyCodeDepth, columnCatalog.AssemblyCodeCustomColumns,
                columnCatalog.AssembleDataTreeMetadata, depthDict);
            return stringColumns;
        }

        [NewRelic.Api.Agent.Trace]
        public Dictionary<string, PropertyMetadata> GetGroupablePropertiesMetadata(ModelVersion modelVersion, int assemblyCodeDepth)
        {
            var stringColumns = _repository.GetColumnMetadata(modelVersion);

            var columnCatalog = GetColumnCatalog(modelVersion);

            var depthDict = columnCatalog.AssembleDataTreeMetadata.Select(
                    x => new { ColumnName = x.ColumnName, Depth = _dataTreeService.DataTreeCodeDepth(x.DataTreeId.Value) })
                .ToDictionary(x => x.ColumnName, x => x.Depth);
            UpdateGroupablePropertiesMetadata(stringColumns, modelVersion.ModelDatasource, assemblyCodeDepth, columnCatalog.AssemblyCodeCustomColumns,
                columnCatalog.AssembleDataTreeMetadata, depthDict);
            // These removals run after the update step, so an added entry whose key equals one of
            // these names is removed as well.
            if (!_projectService.HasInstanceColors(modelVersion.ProjectId))
            {
                stringColumns.Remove(Domain.Constants.ColorOverridesPropertyName);
            }

            // Handle and the unique-id columns are removed so they are never offered for grouping.
            stringColumns.Remove("Handle");
            stringColumns.Remove(Domain.Constants.UniqueIdPropertyName);
            stringColumns.Remove(Domain.Constants.UniqueTypeIdPropertyName);
            return stringColumns;
        }

        [NewRelic.Api.Agent.Trace]
        public async Task<Dictionary<string, PropertyMetadata>> GetGroupablePropertiesMetadataAsync(ModelVersion modelVersion, int assemblyCodeDepth)
        {
            var stringColumns = await _repository.GetColumnMetadataAsync(modelVersion);

            var columnCatalog = await GetColumnCatalogAsync(modelVersion);

            var depthDict = columnCatalog.AssembleDataTreeMetadata.Select(
                    x => new { ColumnName = x.ColumnName, Depth = _dataTreeService.DataTreeCodeDepth(x.DataTreeId.Value) })
                .ToDictionary(x => x.ColumnName, x => x.Depth);
            UpdateGroupablePropertiesMetadata(stringColumns, modelVersion.ModelDatasource, assemblyCodeDepth, columnCatalog.AssemblyCodeCustomColumns,
                columnCatalog.AssembleDataTreeMetadata, depthDict);
            var hasColors = await _projectService.HasInstanceColorsAsync(modelVersion.ProjectId);
            if (!hasColors)
            {
                stringColumns.Remove(Domain.Constants.ColorOverridesPropertyName);
            }

            stringColumns.Remove("Handle");
            stringColumns.Remove(Domain.Constants.UniqueIdPropertyName);
            stringColumns.Remove(Domain.Constants.UniqueTypeIdPropertyName);
            return stringColumns;
        }

        [NewRelic.Api.Agent.Trace]
        private static void UpdateGroupableProperties(IDictionary<string, string> fromColumnCatalog, Datasource datasource, int assemblyCodeDepth,
            IEnumerable<ColumnInfo> assemblyCodeCustomColumns, IEnumerable<AssemblePropertyMetadata> dataTreeMeta, Dictionary<string, int> depthDict)
        {
            if (datasource == Datasource.Cortex)
            {
                // A depth of 0 or less adds no level entries. Example: depth 3 adds prefix+"1"
                // through prefix+"3", displayed as "Assembly Code - Level 1" to "Level 3".
                for (var i = 1; i <= assemblyCodeDepth; i++)
                {
                    fromColumnCatalog[Constants.AssemblyCodeLevelPropertyNamePrefix + i] =
                        "Assembly Code - Level " + i;
                }

                foreach (var column in assemblyCodeCustomColumns)
                {
                    fromColumnCatalog[column.Name] = column.Label;
                }
            }
            var metadata = dataTreeMeta.ToList();
            foreach (var dataTree in metadata)
            {
                // A data-tree column missing from depthDict throws KeyNotFoundException; callers
                // build depthDict from the same metadata list to avoid that.
                var depth = depthDict[dataTree.ColumnName];
                for (var i = 1; i <= depth; i++)
                {
                    // Example: column "Uni" with display "Uniformat" and depth 2 adds "Uni1" ->
                    // "Uniformat - Level 1" and "Uni2" -> "Uniformat - Level 2".
                    fromColumnCatalog[dataTree.ColumnName + i] = dataTree.Display + " - Level " + i;
                }
            }

            fromColumnCatalog.Remove(Domain.Constants.TypeIdPropertyName);
            fromColumnCatalog.Remove(Domain.Constants.TakeoffQuantity);
        }

        /// <summary>
        /// Metadata counterpart of UpdateGroupableProperties. It adds assembly-code levels and
        /// custom columns for any datasource, not just Cortex. It uses Add, so a key that is
        /// already present throws ArgumentException instead of being overwritten.
        /// </summary>
        private static void UpdateGroupablePropertiesMetadata(IDictionary<string, PropertyMetadata> fromColumnCatalog, Datasource datasource, int assemblyCodeDepth,
            IEnumerable<ColumnInfo> assemblyCodeCustomColumns, IEnumerable<AssemblePropertyMetadata> dataTreeMeta, Dictionary<string, int> depthDict)
        {
            for (var i = 1; i <= assemblyCodeDepth; i++)
            {
                // Keyed by display text, while PropertyName is built from the literal
                // "AssemblyCodeLevel" + i. Example: depth 2 adds keys "Assembly Code - Level 1"
                // and "Assembly Code - Level 2".
                fromColumnCatalog.Add("Assembly Code - Level " + i, new PropertyMetadata()
                {
                    PropertyName = "AssemblyCodeLevel" + i,
                    Display = "Assembly Code - Level " + i,
                    Source = PropertySource.Cortex,
                    DataType = "string"
                });
            }

            foreach (var column in assemblyCodeCustomColumns)
            {
                // Custom columns are keyed by column name and always typed "string", whatever
                // their SQL data type.
                fromColumnCatalog.Add(column.Name, new PropertyMetadata()
                {
                    PropertyName = column.Name,
                    Display = column.Label,
                    Source = PropertySource.Cortex,
                    DataType = "string"
                });
            }

            var metadata = dataTreeMeta.ToList();
            foreach (var dataTree in metadata)
            {
                var depth = depthDict[dataTree.ColumnName];
                for (var i = 1; i <= depth; i++)
                {
                    // Data-tree levels are keyed by display text with Source set to Revit.
                    // Example: display "Uniformat", column "Uni", depth 2 gives keys "Uniformat -
                    // Level 1" and "Uniformat - Level 2", with PropertyName "Uni1" and "Uni2".
                    fromColumnCatalog.Add(dataTree.Display + " - Level " + i, new PropertyMetadata()
                    {
                        PropertyName = dataTree.ColumnName + i,
                        Display = dataTree.Display + " - Level " + i,
                        Source = PropertySource.Revit,
                        DataType = "string"
                    });
                }
            }
            
            fromColumnCatalog.Remove(Domain.Constants.TypeIdPropertyName);
            fromColumnCatalog.Remove(Domain.Constants.TakeoffQuantity);
        }

        [NewRelic.Api.Agent.Trace]
        public Dictionary<string, string> GetGroupableProperties(FederatedColumnCatalog columnCatalog, Datasource commonDatasource, int maxAssemblyCodeDepth)
        {
            var unionedMetadata = columnCatalog.GetUnionedStringColumnMetadata();

            var depthDict = columnCatalog.AssembleDataTreeMetadata.Select(
                    x => new { ColumnName = x.ColumnName, Depth = _dataTreeService.DataTreeCodeDepth(x.DataTreeId.Value) })
                .ToDictionary(x => x.ColumnName, x => x.Depth);
            UpdateGroupableProperties(unionedMetadata, commonDatasource, maxAssemblyCodeDepth,
                columnCatalog.AssemblyCodeCustomColumns, columnCatalog.AssembleDataTreeMetadata,
                depthDict);
            return unionedMetadata;
        }

        [NewRelic.Api.Agent.Trace]
        public Dictionary<string, string> GetGroupableProperties(FederatedColumnCatalog columnCatalog, Datasource commonDatasource, ModelVersion firstModelVersion) =>
            GetGroupableProperties(columnCatalog, commonDatasource, _repository.AssemblyCodeDepth(firstModelVersion));
        
        /// <summary>
        /// Builds a federated catalog from every version of every pair, but takes the assembly-code
        /// depth only from the first pair's primary version. First() throws
        /// InvalidOperationException when no pairs are passed.
        /// </summary>
        public Dictionary<string, string> GetGroupableProperties(params ModelVersionPair[] versionPairs)
        {
            var firstModelVersion = versionPairs.First().PrimaryModelVersion;

            var modelVersions = versionPairs.SelectMany(x => x.Versions).ToList();
            var columnCatalog = new FederatedColumnCatalog(modelVersions.Select(GetColumnCatalog));

            // The common datasource comes from all versions together, so assembly-code levels
            // appear only when CommonDatasource returns Cortex for the whole set.
            var commonDatasource = modelVersions.CommonDatasource();

            return GetGroupableProperties(columnCatalog, commonDatasource, _repository.AssemblyCodeDepth(firstModelVersion));
        }

        [NewRelic.Api.Agent.Trace]
        public IEnumerable<DynamicPropertiesObject> GetTakeoffHierarchy(Query query, params ModelVersion[] modelVersions) =>
            GetTakeoffHierarchy(query, null, null, modelVersions);

        [NewRelic.Api.Agent.Trace]
        public IEnumerable<DynamicPropertiesObject> GetTakeoffHierarchy(Query query, int? expandLevel,
            IList<List<string>> nodepaths, params ModelVersion[] modelVersions)
        {
            // Copies the setting onto the caller's Query object before the repository call; the
            // caller's instance keeps this value afterwards.
            query.TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter");

            return _repository.GetTakeoffHierarchy(query, expandLevel, nodepaths, modelVersions);
        }

        [NewRelic.Api.Agent.Trace]
        public Task<IEnumerable<DynamicPropertiesObject>> GetTakeoffHierarchyAsync(Query query, int? expandLevel,
            IList<List<string>> nodepaths, CancellationToken cancellation, params ModelVersion[] modelVersions)
        {
            query.TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter");

            // The repository task is returned without awaiting, so the flag is set before the task
            // is created.
            return _repository.GetTakeoffHierarchyAsync(query, expandLevel, nodepaths, cancellation, modelVersions);
        }
        
        [NewRelic.Api.Agent.Trace]
        public IEnumerable<DynamicPropertiesObject> GetTakeoffHierarchy(Query query, params ModelVersionPair[] versionPairs) =>
            GetTakeoffHierarchy(query, null, versionPairs);

        [NewRelic.Api.Agent.Trace]
        public IEnumerable<DynamicPropertiesObject> GetTakeoffHierarchy(Query query, int? expandLevel = null, params ModelVersionPair[] versionPairs)
        {
            // VarianceFilter.None returns an empty list at once, without calling the repository or
            // setting the ghost-filter flag.
            if (query.VarianceFilter == VarianceFilter.None)
            {
                return new List<DynamicPropertiesObject>();
            }

            query.TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter");
            // A null result from the repository becomes an empty list, so callers never get null.
            return _repository.GetTakeoffHierarchy(query, expandLevel, versionPairs) ?? new List<DynamicPropertiesObject>();
        }
        
        [NewRelic.Api.Agent.Trace]
        public async Task<IEnumerable<DynamicPropertiesObject>> GetTakeoffHierarchyAsync(Query query, int? expandLevel = null, params ModelVersionPair[] versionPairs)
        {
            if (query.VarianceFilter == VarianceFilter.None)
            {
                return new List<DynamicPropertiesObject>();
            }

            query.TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter");

            var result = _repository.GetTakeoffHierarchy(query, expandLevel, versionPairs);
            return result ?? new List<DynamicPropertiesObject>();
        }

        /// <summary>
        /// Wraps a single primary/secondary pair so it goes through the pair overload, including
        /// its VarianceFilter.None short-circuit.
        /// </summary>
        public IEnumerable<DynamicPropertiesObject> GetTakeoffHierarchy(Query query, ModelVersion primaryModelVersion, ModelVersion secondaryModelVersion, int? expandLevel = null) =>
            GetTakeoffHierarchy(query, expandLevel, new[]
            {
                new ModelVersionPair()
                {
                    PrimaryModelVersion = primaryModelVersion,
                    SecondaryModelVersion = secondaryModelVersion
                }
            });

        public Dictionary<string, string> GetAvailableProperties(ModelVersion modelVersion) =>
            _repository.GetAvailableColumns(modelVersion);

        public IEnumerable<PropertyMetadata> GetPropertyMetadata(ModelVersion modelVersion,
            IEnumerable<string> columnNames) => _repository.GetPropertyMetadata(modelVersion, columnNames);

        public IEnumerable<PropertyMetadata> GetPropertyMetadata(ModelVersion modelVersion) =>
            _repository.GetPropertyMetadata(modelVersion);

        public IEnumerable<PropertyMetadata> GetPropertyMetadata(ModelVersion modelVersion, IEnumerable<FilterRule> filters, bool confirmUnitCost = false) =>
            _repository.GetPropertyMetadata(modelVersion, filters, confirmUnitCost);

        public async Task<IEnumerable<PropertyMetadata>> GetPropertyMetadataAsync(ModelVersion modelVersion, IEnumerable<FilterRule> filters, bool confirmUnitCost = false)
        {
            var result = await _repository.GetPropertyMetadataAsync(modelVersion, filters, confirmUnitCost);
            return result;
        }

        public IEnumerable<string> GetPropertyValues(ModelVersion version, string propertyName, long? objectId = null, IEnumerable<FilterRule> filters = null) => 
            _repository.GetPropertyValues(version, propertyName, objectId, filters);

        public async Task<IEnumerable<string>> GetPropertyValuesAsync(ModelVersion version, string propertyName, long? objectId = null, IEnumerable<FilterRule> filters = null)
        {
            var result = await _repository.GetPropertyValuesAsync(version, propertyName, objectId, filters);
            return result;
        }

        /// <summary>
        /// Each comparison query sets the curtain-wall ghost-filter flag on the caller's Query
        /// before delegating to the repository.
        /// </summary>
        public IEnumerable<ComparisonTakeoffItem> GetCompareItems(Query query, ModelVersion primaryModelVersion, ModelVersion secondaryModelVersion)
        {
            query.TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter");

            return _repository.GetComparisonItems(query, primaryModelVersion, secondaryModelVersion);
        }

        public IEnumerable<ComparisonTakeoffDetail> GetComparisonDetails(Query query, ModelVersion primaryModelVersion, ModelVersion secondaryModelVersion)
        {
            query.TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter");

            return _repository.GetComparisonDetails(query, primaryModelVersion, secondaryModelVersion);
        }

        public IEnumerable<ComparisonTakeoffInstance> GetComparisonInstances(Query query, ModelVersion primaryModelVersion, ModelVersion secondaryModelVersion)
        {
            query.TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter");

            return _repository.GetComparisonInstances(query, primaryModelVersion, secondaryModelVersion);
        }

        public async Task<IEnumerable<ComparisonTakeoffInstance>> GetComparisonInstancesAsync(Query query, ModelVersion primaryModelVersion, ModelVersion secondaryModelVersion)
        {
            query.TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter");

            var result = await _repository.GetComparisonInstancesAsync(query, primaryModelVersion, secondaryModelVersion);
            return result;
        }

        public IEnumerable<ComparisonTakeoffGroup> GetComparisonGroupBy(Query query, ModelVersion primaryModelVersion, ModelVersion secondaryModelVersion)
        {
            query.TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter");

            return _repository.GetComparisonGroupBy(query, primaryModelVersion, secondaryModelVersion);
        }

        public bool GroupingValid(TakeoffGrouping grouping, ModelVersion modelVersion) =>
             _repository.GroupingValid(grouping, modelVersion);

        public async Task<bool> GroupingValidAsync(TakeoffGrouping grouping, ModelVersion modelVersion)
        {
            var result = await _repository.GroupingValidAsync(grouping, modelVersion);
            return result;
        }

        public void AlignAssembleProperyValues(ModelVersion fromVersion, ModelVersion toVersion) =>
            _repository.AlignAssemblePropertyValues(fromVersion, toVersion);

        /// <summary>
        /// Wraps a single primary/secondary pair so the pair overload handles it.
        /// </summary>
        public IEnumerable<PropertyMetadata> GetAdditionalComparisonProperties(ModelVersion primaryModelVersion, ModelVersion secondaryModelVersion) =>
            GetAdditionalComparisonProperties(new[]
            {
                new ModelVersionPair
                {
                    PrimaryModelVersion = primaryModelVersion,
                    SecondaryModelVersion = secondaryModelVersion
                }
            });

        /// <summary>
        /// Collects the column properties of every version in every pair and keeps the first entry
        /// for each PropertyName, in pair-then-version order. Example: if both versions expose
        /// "Area", only the primary version's "Area" metadata survives when the primary comes
        /// first.
        /// </summary>
        public IEnumerable<PropertyMetadata> GetAdditionalComparisonProperties(params ModelVersionPair[] pairs) =>
            pairs.SelectMany(x => x.Versions).SelectMany(GetColumnProperties)
                .GroupBy(x => x.PropertyName).Select(x => x.First()).ToList();

        /// <summary>
        /// Same de-duplication, but versions are awaited one at a time in order, so the first
        /// occurrence is the same one the synchronous version keeps.
        /// </summary>
        public async Task<IEnumerable<PropertyMetadata>> GetAdditionalComparisonPropertiesAsync(params ModelVersionPair[] pairs)
        {
            var properties = new List<PropertyMetadata>();
            foreach (var version in pairs.SelectMany(x => x.Versions))
                properties.AddRange(await GetColumnPropertiesAsync(version));
            return properties.GroupBy(x => x.PropertyName).Select(x => x.First()).ToList();
        }

        public IEnumerable<PropertyMetadata> GetComparisonMetadata(ModelVersion primaryModelVersion,
            ModelVersion secondaryModelVersion, IEnumerable<string> columnNames) =>
            GetComparisonMetadata(columnNames, new[]
            {
                new ModelVersionPair
                {
                    PrimaryModelVersion = primaryModelVersion,
                    SecondaryModelVersion = secondaryModelVersion
                }
            });

        /// <summary>
        /// Returns one entry per requested name, in the requested order. A name with no matching
        /// metadata yields null, so the output always has as many items as columnNames.
        /// </summary>
        public IEnumerable<PropertyMetadata> GetComparisonMetadata(IEnumerable<string> columnNames,
            params ModelVersionPair[] pairs)
        {
            var meta = GetAdditionalComparisonProperties(pairs);

            // The result is deferred, but meta is already materialised, so the metadata is fetched
            // only once.
            return columnNames.Select(name => meta.FirstOrDefault(x => x.PropertyName == name));
        }

        public IEnumerable<PropertyMetadata> GetComparisonMetadata(ModelVersion primaryModelVersion,
            ModelVersion secondaryModelVersion, IEnumerable<FederatedColumn> columnNames) =>
            GetComparisonMetadata(columnNames, new[]
            {
                new ModelVersionPair
                {
                    PrimaryModelVersion = primaryModelVersion,
                    SecondaryModelVersion = secondaryModelVersion
                }
            });

        /// <summary>
        /// Matches by Id and by kind: a "string" column matches only string metadata, and a
        /// "numeric" column matches any non-string data type. Any other column type yields null.
        /// </summary>
        public IEnumerable<PropertyMetadata> GetComparisonMetadata(IEnumerable<FederatedColumn> columnNames,
            params ModelVersionPair[] pairs)
        {
            var meta = GetAdditionalComparisonProperties(pairs);

            // Example: a column with Id "Area" and type "numeric" matches metadata "Area" with
            // DataType "quantity", but not a string-typed "Area"; the second case yields null.
            return columnNames.Select(col =>
                meta.FirstOrDefault(x => x.PropertyName == col.Id &&
                                         ((x.DataType == "string" && col.Type == "string") ||
                                          x.DataType != "string" && col.Type == "numeric")));
        }

        public async Task<IEnumerable<PropertyMetadata>> GetComparisonMetadataAsync(IEnumerable<FederatedColumn> columnNames,
            params ModelVersionPair[] pairs)
        {
            var meta = await GetAdditionalComparisonPropertiesAsync(pairs);

            return columnNames.Select(col =>
                meta.FirstOrDefault(x => x.PropertyName == col.Id &&
                                         ((x.DataType == "string" && col.Type == "string") ||
                                          x.DataType != "string" && col.Type == "numeric")));
        }

        public FederatedColumnCatalog GetFederatedColumnCatalog(IEnumerable<ModelVersion> modelVersions) => 
            new FederatedColumnCatalog(modelVersions.Select(GetColumnCatalog));

        /// <summary>
        /// All three arguments are validated up front, then the result is the same as
        /// GetOrderedMetadata, copied into a list.
        /// </summary>
        public IList<PropertyMetadata> GetOrderedMetadataWithConversion(FederatedColumnCatalog federatedColumnCatalog, IList<string> columnNames,
            IUnitService unitService)
        {
            if (federatedColumnCatalog == null) throw new ArgumentNullException(nameof(federatedColumnCatalog));
            if (columnNames == null) throw new ArgumentNullException(nameof(columnNames));
            if (unitService == null) throw new ArgumentNullException(nameof(unitService));

            var metadata = GetOrderedMetadata(federatedColumnCatalog, columnNames);
            return metadata.ToList();
        }

        public IList<PropertyMetadata> GetOrderedMetadataWithConversion(FederatedColumnCatalog federatedColumnCatalog, IList<FederatedColumn> columns,
            IUnitService unitService)
        {
            if (federatedColumnCatalog == null) throw new ArgumentNullException(nameof(federatedColumnCatalog));
            if (columns == null) throw new ArgumentNullException(nameof(columns));
            if (unitService == null) throw new ArgumentNullException(nameof(unitService));
            // SetType is applied to the caller's column list before matching, because the matching
            // below compares columns by their type as well.
            columns.SetType(federatedColumnCatalog);

            var metadata = GetOrderedMetadata(federatedColumnCatalog, columns);
            return metadata.ToList();
        }

        /// <summary>
        /// Returns metadata in the order of columnNames. It combines the catalog's metadata with
        /// the requested assembly-code custom columns, then joins on PropertyName.
        /// </summary>
        public IList<PropertyMetadata> GetOrderedMetadata(FederatedColumnCatalog federatedColumnCatalog, IList<string> columnNames)
        {
            if (federatedColumnCatalog == null) throw new ArgumentNullException(nameof(federatedColumnCatalog));
            if (columnNames == null) throw new ArgumentNullException(nameof(columnNames));

            IEnumerable<PropertyMetadata> predefinedMetdata = federatedColumnCatalog.GetMetadata(columnNames);

            // Only custom columns whose Name appears in columnNames are added, each wrapped as
            // non-variance assembly-code metadata.
            predefinedMetdata = federatedColumnCatalog.AssemblyCodeCustomColumns.Where(column => columnNames.Any(c => c == column.Name))
                .Aggregate(predefinedMetdata, (current, column) => current.Union(new[]
                {
                    new PropertyMetadata
                    {
                        Display = column.Label,
                        PropertyName = column.Name,
                        DataType =  column.SqlDataType,
                        IsVariance = false,
                        IsAssemblyCodeProperty = true
                    }
                }));

            // Join keeps the order of columnNames. Names with no metadata are dropped, and a name
            // matched by several entries appears several times. Example: names [B, A, X] with
            // metadata for A and B give [B-meta, A-meta].
            return columnNames.Join(predefinedMetdata, s => s, metadata => metadata.PropertyName, (s, metadata) => metadata).ToList();
        }

        public IList<PropertyMetadata> GetOrderedMetadata(FederatedColumnCatalog federatedColumnCatalog, IList<FederatedColumn> columns)
        {
            if (federatedColumnCatalog == null) throw new ArgumentNullException(nameof(federatedColumnCatalog));
            if (columns == null) throw new ArgumentNullException(nameof(columns));

            // Keeps only catalog metadata that at least one requested column matches.
            var predefinedMetdata = federatedColumnCatalog.GetMetadata(columns).Where(prop => columns.Any(col => col.Matches(prop)));

            // Every custom column is added here, requested or not; the join below drops the ones
            // no requested column pairs with.
            predefinedMetdata = federatedColumnCatalog.AssemblyCodeCustomColumns.Aggregate(predefinedMetdata, (current, column) => current.Union(new[]
            {
                new PropertyMetadata
                {
                    Display = column.Label,
                    PropertyName = column.Name,
                    DataType = column.SqlDataType,
                    IsVariance = false,
                    IsAssemblyCodeProperty = true
                }
            }));

            // Join pairs each requested column with metadata whose FederatedColumn built from it
            // compares equal. The output keeps the order of columns and depends on
            // FederatedColumn's equality and hash code.
            return columns.Join(predefinedMetdata, s => s, metadata => new FederatedColumn(metadata), (s, metadata) => metadata).ToList();
        }

        /// <summary>
        /// Builds the view's query through QueryHelper, sets the pivot and ghost-filter flags from
        /// settings, then reads instances across all versions. The finished query is handed back
        /// through the out parameter so the caller can reuse it.
        /// </summary>
        public IEnumerable<TakeoffInstance> GetViewInstances(FederatedView view, List<ModelVersion> versions, IAssemblyCodeService assemblyCodeService, IUnitService unitService, out Query query)
        {
            query = QueryHelper.GetViewInstanceQuery(versions, this, assemblyCodeService, unitService, view);
            query.UseSccTempTablePivot = _environmentService.GetSettingBool("use-scc-temp-table-pivot");
            query.TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter");

            var federatedColumnCatalog = new FederatedColumnCatalog(versions.Select(GetColumnCatalog));

            var result = _repository.GetInstances(versions, query, federatedColumnCatalog);

            return result;
        }

        public async Task<(IEnumerable<TakeoffInstance>, Query)> GetViewInstancesAsync(FederatedView view, List<ModelVersion> versions, IAssemblyCodeService assemblyCodeService, IUnitService unitService
            , CancellationToken cancellation)
        {
            var query = await QueryHelper.GetViewInstanceQueryAsync(versions, this, assemblyCodeService, unitService, view);

            query.UseSccTempTablePivot = _environmentService.GetSettingBool("use-scc-temp-table-pivot");
            query.TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter");

            // The version catalogs are fetched concurrently; Task.WhenAll returns them in the same
            // order as versions.
            var catalogs = await Task.WhenAll(versions.Select(async r => await GetColumnCatalogAsync(r, cancellation)));
            var federatedColumnCatalog = new FederatedColumnCatalog(catalogs);
            var result = await _repository.GetInstancesAsync(versions, query, federatedColumnCatalog, cancellation);
            // The query is returned in the tuple because async methods cannot have out parameters.
            return (result, query);
        }

        [NewRelic.Api.Agent.Trace]
        public IEnumerable<TakeoffInstance> GetInstances(Query query, List<ModelVersion> versions)
        {
            var federatedColumnCatalog = new FederatedColumnCatalog(versions.Select(GetColumnCatalog));
            var result = _repository.GetInstances(versions, query, federatedColumnCatalog);

            return result;
        }

        [NewRelic.Api.Agent.Trace]
        public async Task<IEnumerable<TakeoffInstance>> GetInstancesAsync(Query query, List<ModelVersion> versions, CancellationToken cancellation = default)
        {
            // The catalogs are built synchronously through GetColumnCatalog before the instance
            // read is awaited.
            var federatedColumnCatalog = new FederatedColumnCatalog(versions.Select(GetColumnCatalog));
            var result = await _repository.GetInstancesAsync(versions, query, federatedColumnCatalog, cancellation);

            return result;
        }

        public async Task<IModelVersionColumnCatalog> GetColumnCatalogAsync(ModelVersion modelVersion, CancellationToken cancellation = default)
        {
            // Always passes true for the repository's boolean argument, together with the caller's
            // cancellation token.
            var result = await _repository.GetColumnCatalogAsync(modelVersion, true, cancellation);
            return result;
        }

        /// <summary>
        /// The federated catalog is built from the first version's catalog only, although instances
        /// are read for every version. First() throws InvalidOperationException when versions is
        /// empty.
        /// </summary>
        public async Task<IEnumerable<TakeoffInstance>> GetEntityRequestDataAsync(List<ModelVersion> versions, Query query, List<long> sourceIds, CancellationToken cancellation)
        {
            var columnCatalog = await GetColumnCatalogAsync(versions.First(), cancellation);
            var federatedColumnCatalog = new FederatedColumnCatalog(new List<IModelVersionColumnCatalog> { columnCatalog });
            // Sets the same two settings flags as the view-instance path before the read.
            query.UseSccTempTablePivot = _environmentService.GetSettingBool("use-scc-temp-table-pivot");
            query.TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter");

            var result = await _repository.GetInstancesAsync(versions, query, federatedColumnCatalog, cancellation);

            return result;
        }
    }
}
