/*
 * Builds the rows of a takeoff grid from one or more model versions, with a synchronous and an
 * asynchronous entry point that follow the same path. Each entry point first merges the column
 * catalogs of all versions, maps the requested extra columns and settles whether colorization can
 * run, then loads the requested grouping and checks it against the properties the versions can be
 * grouped by. The grid-result step maps the rule set, builds a hierarchy query, applies feature
 * flags read from environment settings, and fetches flat instances, the top of the hierarchy, or
 * the children of one node. The fetched items are colored when colors are on, turned into expando
 * rows, and returned as one page together with the grouping validity flag.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.Extensions.Logging;
using FenleNo.Interfaces;
using Assemble.Public.Data.Grid;
using Assemble.Common.Core.Plumbing;
using Assemble.Common.Extensions;
using Assemble.Domain;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;
using Assemble.Domain.Utility;
using Assemble.Common.Environment;
using Assemble.Data.Readers;
using Assemble.Public.Logging;
using Constants = Assemble.Domain.Constants;
using FederatedColumn = Assemble.Domain.BusinessObjects.FederatedColumn;

namespace FenleNo
{
    /// <summary>
    /// Its dependencies come in through the constructor and are only read afterwards. The protected
    /// members and virtual mapping methods let a subclass reuse or change single steps.
    /// </summary>
    public class GridDataService : IGridDataService
    {
        private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();
        /// <summary>
        /// Columns the grid always shows. Requested columns that match one of these by normalized
        /// id are dropped by IsDefault, so they are not mapped and queried a second time.
        /// </summary>
        public static readonly Public.Data.Grid.FederatedColumn[] DefaultColumns = new[]
        {
            new Public.Data.Grid.FederatedColumn {Id = "IsSelected", Type = "numeric"},
            new Public.Data.Grid.FederatedColumn {Id = Constants.NamePropertyName, Type = "string"},
            new Public.Data.Grid.FederatedColumn {Id = "TakeoffQuantity", Type = "numeric"},
            new Public.Data.Grid.FederatedColumn {Id = "TakeoffUnitAbbreviation", Type = "string"}
        };

        /// <summary>
        /// Holds the enum member's name, "Model", and is used as the Source of the default grid
        /// columns built in GetDefaultColumns.
        /// </summary>
        protected readonly string PropertySourceModel = Enum.GetName(typeof(PropertySource), PropertySource.Model);

        protected readonly ITakeoffQueryService _takeoffQueryService;
        private readonly IEnvironmentService _environmentService;
        protected readonly IUnitService _unitService;
        protected readonly ITakeoffGroupingService _takeoffGroupingService;
        protected readonly IAssemblyCodeService _assemblyCodeService;
        protected readonly IProjectService _projectService;

        /// <summary>
        /// When colors are off, a string column with this id is removed from the mapped columns in
        /// GetMappedColumns.
        /// </summary>
        private const string ColorsIdName = "Colors";
        private const string StringTypeName = "string";
        
        public GridDataService(
            ITakeoffQueryService takeoffQueryService, 
            IEnvironmentService environmentService, 
            IUnitService unitService, 
            ITakeoffGroupingService takeoffGroupingService,
            IAssemblyCodeService assemblyCodeService,
            IProjectService projectService)
        {
            _takeoffQueryService = takeoffQueryService;
            _environmentService = environmentService;
            _unitService = unitService;
            _takeoffGroupingService = takeoffGroupingService;
            _assemblyCodeService = assemblyCodeService;
            _projectService = projectService;
        }

        /// <summary>
        /// Synchronous path: merge catalogs, map columns, check the grouping, then build the
        /// result. With an empty version list the catalog is built from nothing, the grouping stays
        /// unchecked, and an empty result is returned.
        /// </summary>
        public GridResult GetData(int projectId, GridDataRequest request, List<ModelVersion> versions, bool instancesOnly = false)
        {
            // One catalog per version, merged into a single federated catalog that column mapping,
            // color lookup and groupable-property lookup all read.
            FederatedColumnCatalog columnCatalog = new FederatedColumnCatalog(versions.Select(v => _takeoffQueryService.GetColumnCatalog(v)));
            var columnTuple = GetMappedColumns(projectId, request, columnCatalog);
            List<FederatedColumn> mappedColumns = columnTuple.mappedColumns;
            var colorsEnabled = columnTuple.colorsEnabled;
            var colorPropDisplayName = columnTuple.colorPropDisplayName;
            
            // These defaults are what GetGridResult receives when no grouping is requested: no
            // group-by fields (counted as zero), no grouping, and a grouping reported as valid.
            List<string> validatedGroupByFields = null;
            var groupingGood = true;
            TakeoffGrouping grouping = null;

            if (request.GroupingId != null)
            {
                // versions[0] is indexed here, so the grouping is resolved only when there is at
                // least one version. With none, the empty result is returned further down.
                if (versions.Count > 0)
                {
                    var groupableProperties = _takeoffQueryService.GetGroupableProperties(columnCatalog, versions.CommonDatasource(), versions[0]);
                    groupingGood = ValidateGrouping(request.GroupingId, groupableProperties, out grouping, out validatedGroupByFields);
                }
            }

            return GetGridResult(request, versions, mappedColumns, colorsEnabled, colorPropDisplayName, validatedGroupByFields, grouping, groupingGood, instancesOnly);
        }

        /// <summary>
        /// Async twin of GetData that adds cancellation checks and debug timing logs. The steps and
        /// their order match the synchronous path.
        /// </summary>
        public async Task<GridResult> GetDataAsync(int projectId, GridDataRequest request, List<ModelVersion> versions, bool instancesOnly = false, CancellationToken cancellation = default)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Select is lazy, so each catalog fetch starts when Task.WhenAll enumerates the
            // sequence. All fetches run at the same time and are awaited together.
            var columnCatalogTasks = versions.Select(async v =>
            {
                var catalog = await _takeoffQueryService.GetColumnCatalogAsync(v, cancellation);
                return catalog;
            });
            var columnCatalogs = await Task.WhenAll(columnCatalogTasks);
            sw.Stop();
            Logger.LogDebug("[TIMING] GetColumnCatalogAsync took {ms} ms", sw.ElapsedMilliseconds);
            FederatedColumnCatalog columnCatalog = new FederatedColumnCatalog(columnCatalogs);
            // Deconstructs the same triple GetData reads field by field. colorsEnabled may already
            // be false here even if the request asked for colors.
            var (mappedColumns, colorsEnabled, colorPropDisplayName) = GetMappedColumns(projectId, request, columnCatalog);
            List<string> validatedGroupByFields = null;
            var groupingGood = true;
            TakeoffGrouping grouping = null;

            // Checked after the catalog work and again before the grid query, so a cancelled
            // request skips the grouping lookup and the main query.
            cancellation.ThrowIfCancellationRequested();

            // Same guard as GetData: a grouping is only resolved when at least one version exists,
            // because versions[0] supplies the groupable properties.
            if (request.GroupingId != null && versions.Count > 0)
            {
                sw.Restart();
                var groupableProperties = _takeoffQueryService.GetGroupableProperties(columnCatalog, versions.CommonDatasource(), versions[0]);
                (groupingGood, grouping, validatedGroupByFields) = await ValidateGroupingAsync(request.GroupingId, groupableProperties);
                sw.Stop();
                Logger.LogDebug("[TIMING] Request grouping processing took {ms} ms", sw.ElapsedMilliseconds);
            }

            cancellation.ThrowIfCancellationRequested();

            return await GetGridResultAsync(request, versions, mappedColumns, colorsEnabled, colorPropDisplayName, validatedGroupByFields, grouping, groupingGood, instancesOnly, cancellation);
        }

        /// <summary>
        /// Returns the request's extra columns, minus defaults, as domain columns. It also reports
        /// whether colorization can actually run and the display name of the property used for
        /// coloring. Colors are switched off when that name cannot be found.
        /// </summary>
        private (List<FederatedColumn> mappedColumns, bool colorsEnabled, string colorPropDisplayName) GetMappedColumns(int projectId, GridDataRequest request, FederatedColumnCatalog columnCatalog)
        {
            var mappedColumns = request.AdditionalColumns.Where(ac => !IsDefault(ac)).Select(MapToFederatedColumns).ToList();

            var colorsEnabled = request.ColorsEnabled;
            string colorPropDisplayName = null;
            // Example: the request enables colors for "AssemblyCodeLevel2" and the project has
            // assembly code depth 3. The name "Assembly Code - Level 2" is found, so colors stay
            // on. An unknown property id gives null and turns colors off.
            if (colorsEnabled)
            {
                colorPropDisplayName = ColorPropDisplayName(projectId, request.ColorizationProperty, columnCatalog);
                colorsEnabled = colorPropDisplayName != null;
            }
            if (colorsEnabled)
            {
                // The colorization property has to be among the queried columns so each item
                // carries the value its color is taken from. It is added as a string column only
                // if no mapped column already has that id.
                if (mappedColumns.All(c => c.Id != request.ColorizationProperty))
                {
                    var colorColumn = new FederatedColumn() { Id = request.ColorizationProperty, Type = StringTypeName };
                    mappedColumns.Add(colorColumn);
                }
            }
            else
            {
                // Only a column whose id is exactly "Colors" and whose type is "string" is
                // removed. Other columns are left as they are.
                mappedColumns.RemoveAll(c => c.Id == ColorsIdName && c.Type == StringTypeName);
            }

            return (mappedColumns, colorsEnabled, colorPropDisplayName);
        }

        /// <summary>
        /// Builds the grid page synchronously. It returns early with flat rows when instancesOnly
        /// is set. Otherwise it fetches either the top of the hierarchy (no NodeId) or the children
        /// of one node, colors the items when asked, and converts them to rows. With no versions it
        /// returns zero records.
        /// </summary>
        private GridResult GetGridResult(GridDataRequest request, List<ModelVersion> versions, List<FederatedColumn> mappedColumns, bool colorsEnabled, string colorPropDisplayName,
            List<string> validatedGroupByFields, TakeoffGrouping grouping, bool groupingGood, bool instancesOnly = false)
        {
            // Zero when no grouping was validated, which the hierarchy query receives as the
            // number of group-by levels.
            var numberOfGroupByFields = validatedGroupByFields?.Count ?? 0;

            var ruleSet = MapToRuleSet(request.RuleSet);
            // The rule set is optional. When present, its conditions are adjusted for the versions
            // in this request before it goes into the query.
            ruleSet?.RemoveSourceIdAllConditions(versions);

            IEnumerable<DynamicPropertiesObject> dynamicObjects = null;
            var level = request.N_Level;

            var sortDirection = MapToSortDirection(request.SortDirection);

            List<ExpandoObject> rows = new List<ExpandoObject>();
            var containsSomeVersions = versions.Any();
            if (containsSomeVersions)
            {
                // The query carries the grouping, the validated group-by fields, the mapped
                // columns and the rule set. Every later fetch in this method uses it.
                var query = QueryHelper.GetHierarchyQuery(versions, _takeoffQueryService, _assemblyCodeService, _unitService, grouping, validatedGroupByFields, mappedColumns, ruleSet);

                // Group rollups are on if either of the two setting names is true. The other flags
                // below each read a single setting and default to false.
                var allowGroupRollup = _environmentService.GetSettingBool("AllowGroupRollups", false);
                allowGroupRollup = allowGroupRollup || _environmentService.GetSettingBool("group-rollups", false);
                query.AllowGroupRollup = allowGroupRollup;
                query.AllowGroupRollupStrings = _environmentService.GetSettingBool("group-rollups-strings", false);
                query.UseSccTvpPivot = _environmentService.GetSettingBool("use-scc-tvp-pivot", false);
                query.UseSccTempTablePivot = _environmentService.GetSettingBool("use-scc-temp-table-pivot", false);
                query.TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter", false);

                // Flat mode ignores NodeId, level, sort, expand level and colors, and returns
                // every instance as one row.
                if (instancesOnly) {
                    dynamicObjects = _takeoffQueryService.GetInstances(query, versions).ToList();
                    List<DynamicPropertiesObject> dynamicObjList = dynamicObjects.ToList();
                    if (!dynamicObjList.Any())
                    {
                        rows = new List<ExpandoObject>();
                    }
                    else
                    {
                        // Every returned item must be a TakeoffInstance, or Cast throws
                        // InvalidCastException while the rows are built.
                        rows = dynamicObjList.Cast<TakeoffInstance>().ToExpando(mappedColumns, query.GetTypesForAdditionalColumn).ToList();
                    }

                    return new GridResult()
                    {
                        Page = 0,
                        Records = rows.Count(),
                        Rows = rows,
                        IsGroupingValid = groupingGood,
                        IntendedGroupById = request.GroupingId
                    };
                }
                // A null NodeId means the top of the hierarchy, optionally kept open along the
                // selected rows. A non-null NodeId means one node's children.
                if (request.NodeId == null)
                {
                    // Each selected row id is split on '_', blank pieces are dropped, and each
                    // remaining piece is passed through Reconstruct. For example "A__B" yields two
                    // pieces. With no selected rows, null is passed instead of an empty list.
                    var listOfListOfSlectedRowIdentifiers = request.SelectedRowIds.Select(x => x.Split('_').Where(y => !string.IsNullOrWhiteSpace(y)).Select(z=>z.Reconstruct()).ToList()).ToList();
                    dynamicObjects = _takeoffQueryService.GetTakeoffHierarchy(query, numberOfGroupByFields, listOfListOfSlectedRowIdentifiers.Count > 0 ? listOfListOfSlectedRowIdentifiers : null, versions.ToArray());
                }
                else
                {
                    // The query is narrowed to the node's branch using the request level and
                    // group-by fields, then switched to a leaf query.
                    query.UpdateQueryFromItemParentId(request.NodeId, level, validatedGroupByFields);
                    query.QueryType = QueryType.Leaf;
                    // Node children are fetched from the first version only.
                    dynamicObjects = _takeoffQueryService.GetInstancesForItem(query, versions.First());
                    level += 1; //Increment the level because we are about to get new level of items from that ParentId
                }

                var dynamicObjectsList = dynamicObjects.ToList();
                TakeoffColors takeoffColors = null;
                // colorsEnabled is only true here when GetMappedColumns found a display name. The
                // null check repeats that condition for direct callers.
                if (colorsEnabled && colorPropDisplayName != null)
                {
                    // The color map belongs to the first version's project. Only items that
                    // implement ITakeoff get a color.
                    var projectColorMap = _projectService.GetProjectColorMap(versions.First().ProjectId, request.ColorizationProperty);
                    takeoffColors = new TakeoffColors(projectColorMap, colorPropDisplayName);
                    foreach (ITakeoff t in dynamicObjectsList.OfType<ITakeoff>())
                    {
                        takeoffColors.CalculateTakeoffColor(request.ColorizationProperty, t, request.NodeId);
                    }
                    // New colors may be created while colors are calculated, but nothing in this
                    // method saves the color map. The warning flags colors that exist only in this
                    // response.
                    if (projectColorMap.IsColorMapUpdated) {
			            Logger.LogWarning("Grid request generated a new color for some property value. All property value colors should already be assigned by this point. New color will not be saved during grid request.");
                    }

                }

                // The level was raised by one for node children, so rows are placed one level
                // under the expanded node. Sorting, expand level and colors are applied during
                // conversion.
                rows = dynamicObjectsList.Any()
                    ? dynamicObjectsList.Cast<TakeoffBase>().ToExpando(mappedColumns, level, request.NodeId, request.SortFederatedId, sortDirection, query.GetTypesForAdditionalColumn, request.ExpandLevel, takeoffColors).ToList()
                    : new List<ExpandoObject>();

            }

            // The whole result is returned as page 0, and Records is simply the row count.
            // IntendedGroupById echoes the request even when the grouping was rejected.
            return new GridResult
            {
                Page = 0,
                Records = rows.Count(),
                Rows = rows,
                IsGroupingValid = groupingGood,
                IntendedGroupById = request.GroupingId
            };
        }

        /// <summary>
        /// Async twin of GetGridResult with the same branches and order. It adds cancellation
        /// tokens on the fetches and debug timing for each phase. Rows are built through the
        /// ToExpandos helpers.
        /// </summary>
        private async Task<GridResult> GetGridResultAsync(GridDataRequest request, List<ModelVersion> versions, List<FederatedColumn> mappedColumns, bool colorsEnabled, string colorPropDisplayName,
            List<string> validatedGroupByFields, TakeoffGrouping grouping, bool groupingGood, bool instancesOnly = false, CancellationToken cancellation = default)
        {
            var numberOfGroupByFields = validatedGroupByFields?.Count ?? 0;

            var ruleSet = MapToRuleSet(request.RuleSet);
            ruleSet?.RemoveSourceIdAllConditions(versions);

            IEnumerable<DynamicPropertiesObject> dynamicObjects = null;
            var level = request.N_Level;

            var sortDirection = MapToSortDirection(request.SortDirection);

            List<ExpandoObject> rows = new List<ExpandoObject>();
            var containsSomeVersions = versions.Any();
            if (containsSomeVersions)
            {
                var query = QueryHelper.GetHierarchyQuery(versions, _takeoffQueryService, _assemblyCodeService, _unitService, grouping, validatedGroupByFields, mappedColumns, ruleSet);

                bool allowGroupRollup = _environmentService.GetSettingBool("AllowGroupRollups", false);
                allowGroupRollup = allowGroupRollup || _environmentService.GetSettingBool("group-rollups", false);
                query.AllowGroupRollup = allowGroupRollup;
                query.AllowGroupRollupStrings = _environmentService.GetSettingBool("group-rollups-strings", false);
                query.UseSccTvpPivot = _environmentService.GetSettingBool("use-scc-tvp-pivot", false);
                query.UseSccTempTablePivot = _environmentService.GetSettingBool("use-scc-temp-table-pivot", false);
                query.TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter", false);

                // One stopwatch is reused for each phase. It is restarted before each phase and
                // stopped before each log line, so every logged time covers only that phase.
                var sw = new System.Diagnostics.Stopwatch();

                if (instancesOnly) {
                    sw.Restart();
                    var instances = await _takeoffQueryService.GetInstancesAsync(query, versions, cancellation);
                    dynamicObjects = instances.ToList();
                    List<DynamicPropertiesObject> dynamicObjList = dynamicObjects.ToList();

                    // Takes the same instance-row conversion as the synchronous flat path,
                    // returning an empty list when nothing was found.
                    rows = ToExpandos(dynamicObjList, mappedColumns, query);

                    sw.Stop();
                    Logger.LogDebug("[TIMING] GetInstancesAsync took {ms} ms", sw.ElapsedMilliseconds);

                    return new GridResult()
                    {
                        Page = 0,
                        Records = rows.Count(),
                        Rows = rows,
                        IsGroupingValid = groupingGood,
                        IntendedGroupById = request.GroupingId
                    };
                }
                if (request.NodeId == null)
                {
                    var listOfListOfSelectedRowIdentifiers = request.SelectedRowIds.Select(x => x.Split('_').Where(y => !string.IsNullOrWhiteSpace(y)).Select(z=>z.Reconstruct()).ToList()).ToList();
                    sw.Restart();
                    // The token is passed before the versions array, which is the last argument
                    // here.
                    var dynamicPropertiesObjs = await _takeoffQueryService.GetTakeoffHierarchyAsync(query, numberOfGroupByFields, listOfListOfSelectedRowIdentifiers.Count > 0 ? listOfListOfSelectedRowIdentifiers : null, cancellation, versions.ToArray());
                    dynamicObjects = dynamicPropertiesObjs;
                    sw.Stop();
                    Logger.LogDebug("[TIMING] GetTakeoffHierarchyAsync took {ms} ms", sw.ElapsedMilliseconds);
                }
                else
                {
                    sw.Restart();
                    query.UpdateQueryFromItemParentId(request.NodeId, level, validatedGroupByFields);
                    query.QueryType = QueryType.Leaf;
                    // As in the synchronous path, node children come from the first version only,
                    // and the level is raised afterwards.
                    var instances = await _takeoffQueryService.GetInstancesForItemAsync(query, versions.First(), cancellation);
                    dynamicObjects = instances;
                    level += 1; //Increment the level because we are about to get new level of items from that ParentId
                    sw.Stop();
                    Logger.LogDebug("[TIMING] GetInstancesForItemAsync took {ms} ms", sw.ElapsedMilliseconds);
                }

                var dynamicObjectsList = dynamicObjects.ToList();
                TakeoffColors takeoffColors = null;
                if (colorsEnabled && colorPropDisplayName != null)
                {
                    sw.Restart();
                    // The color map is loaded only when colors survived column mapping. Coloring
                    // then runs over the already listed items.
                    var projectColorMap = await _projectService.GetProjectColorMapAsync(versions.First().ProjectId, request.ColorizationProperty);
                    takeoffColors = new TakeoffColors(projectColorMap, colorPropDisplayName);
                    foreach (ITakeoff t in dynamicObjectsList.OfType<ITakeoff>())
                    {
                        takeoffColors.CalculateTakeoffColor(request.ColorizationProperty, t, request.NodeId);
                    }
                    if (projectColorMap.IsColorMapUpdated) {
			            Logger.LogWarning("Grid request generated a new color for some property value. All property value colors should already be assigned by this point. New color will not be saved during grid request.");
                    }
                    sw.Stop();
                    Logger.LogDebug("[TIMING] Colorization took {ms} ms", sw.ElapsedMilliseconds);
                }

                sw.Restart();
                // Converts hierarchy items into rows. An empty fetch gives an empty list.
                rows = ToExpandos(request, mappedColumns, dynamicObjectsList, level, sortDirection, query, takeoffColors);
                sw.Stop();
                Logger.LogDebug("[TIMING] ToExpandos took {ms} ms", sw.ElapsedMilliseconds);
            }

            return new GridResult
            {
                Page = 0,
                Records = rows.Count(),
                Rows = rows,
                IsGroupingValid = groupingGood,
                IntendedGroupById = request.GroupingId
            };
        }

        /// <summary>
        /// Hierarchy row conversion: every item must be a TakeoffBase, or Cast throws
        /// InvalidCastException.
        /// </summary>
        private static List<ExpandoObject> ToExpandos(GridDataRequest request, List<FederatedColumn> mappedColumns, List<DynamicPropertiesObject> dynamicObjectsList, int level, SortDirection sortDirection, Query query, TakeoffColors takeoffColors)
        {
            List<ExpandoObject> rows = !dynamicObjectsList.Any()
                ? new List<ExpandoObject>()
                : dynamicObjectsList.Cast<TakeoffBase>().ToExpando(mappedColumns, level, request.NodeId, request.SortFederatedId, sortDirection, query.GetTypesForAdditionalColumn, request.ExpandLevel, takeoffColors).ToList();
            return rows;
        }

        /// <summary>
        /// Flat instance conversion: every item must be a TakeoffInstance, or Cast throws
        /// InvalidCastException.
        /// </summary>
        private static List<ExpandoObject> ToExpandos(List<DynamicPropertiesObject> dynamicObjList, List<FederatedColumn> mappedColumns, Query query)
        {
            if (dynamicObjList.Any())
            {
                return dynamicObjList.Cast<TakeoffInstance>().ToExpando(mappedColumns, query.GetTypesForAdditionalColumn).ToList();
            }
            else
            {
                return new List<ExpandoObject>();
            }
        }

        /// <summary>
        /// Virtual so a subclass can replace how public request types map onto domain types. All
        /// three use the shared MappingUtility instance.
        /// </summary>
        protected virtual FederatedColumn MapToFederatedColumns(Public.Data.Grid.FederatedColumn column) => MappingUtility.Instance.Map<FederatedColumn>(column);
        protected virtual RuleSet MapToRuleSet(Public.Data.Projects.RuleSet ruleSet) => MappingUtility.Instance.Map<RuleSet>(ruleSet);
        protected virtual Domain.Utility.SortDirection MapToSortDirection(Public.Data.SortDirection sortDirection) => MappingUtility.Instance.Map<Domain.Utility.SortDirection>(sortDirection);
        
        /// <summary>
        /// Normalizes both the column's id and each default's id with their types before comparing,
        /// so a match depends on id and type together and not on the raw id alone.
        /// </summary>
        public static bool IsDefault(Public.Data.Grid.FederatedColumn column)
        {
            var columnId = column.Id.GetColumnId(column.Type);
            return DefaultColumns.Any(df => df.Id.GetColumnId(df.Type) == columnId);
        }

        /// <summary>
        /// Grid column definitions for the same four ids as DefaultColumns. The checkbox column is
        /// 22 wide and the name column 500 wide. The name, quantity and unit columns get "Model" as
        /// their source.
        /// </summary>
        protected List<GridColumn> GetDefaultColumns(bool isMerged = false)
        {
            var defaultColumns = new List<GridColumn>
            {
                new GridColumn("IsSelected", "numeric", string.Empty, "fakeCheckbox", false, false, false, false) {Width = 22},
                new GridColumn(Constants.NamePropertyName, StringTypeName, "Name", "name", true, true, false) {Width = 500, Source = PropertySourceModel},
                new GridColumn("TakeoffQuantity", "numeric", "Quantity", "quantity") {Source = PropertySourceModel},
                new GridColumn("TakeoffUnitAbbreviation", StringTypeName, "Unit", "multipleValues") {Source = PropertySourceModel}
            };
            return defaultColumns;
        }
        
        /// <summary>
        /// Finds the display name for the colorization property in three places, in order: catalog
        /// metadata, assembly code levels, then data tree levels. Null means the property is
        /// unknown, and colors are then turned off.
        /// </summary>
        private string ColorPropDisplayName(int projectId, string colorizationPropertyId, IModelVersionColumnCatalog columnCatalog)
        {
            // FirstOrDefault on a dictionary returns a default pair when no key matches. Its null
            // Value is what sends the search on to the next sources.
            var metadataProp = columnCatalog.MetadataDictionary.FirstOrDefault(x=>x.Key == colorizationPropertyId);
            if (metadataProp.Value != null)
            {
                return metadataProp.Value.Display;
            }
            else
            {
                // Assembly code levels are matched by name from 1 to the project's depth.
                // "AssemblyCodeLevel3" gives "Assembly Code - Level 3" when the depth is at least
                // 3. A depth of 0 skips this step.
                var maxAssemblyCodeDepth = _assemblyCodeService.AssemblyCodeDepth(projectId);
                for (int i = 1; i <= maxAssemblyCodeDepth; i++)
                {
                    if ("AssemblyCodeLevel" + i == colorizationPropertyId)
                    {
                        return "Assembly Code - Level " + i;
                    }
                }
            }

            // This step is reached only when no assembly code level matched.
            if (columnCatalog.DataTreeLevelDictionary.TryGetValue(colorizationPropertyId, out var dataTreeLevel))
            {
                return dataTreeLevel.LevelDisplayName;
            }

            // Reached when no source knows the property.
            return null;
        }

        /// <summary>
        /// Loads the grouping and keeps only the fields that can be grouped on. The result is valid
        /// only if every field survived, or if no grouping was requested. Example: fields [A, B, C]
        /// with A and C groupable gives validatedGroupByFields [A, C] and returns false.
        /// </summary>
        protected bool ValidateGrouping(int? groupingId, IDictionary<string, string> groupableProperties, out TakeoffGrouping grouping, out List<string> validatedGroupByFields)
        {
            // With no id, no lookup is made and the grouping stays null.
            grouping = groupingId.HasValue ? _takeoffGroupingService.GetByIdDapper(groupingId.Value) : null;
            var groupingGood = true;
            // Always a list, even when empty, so callers never see null from this method.
            validatedGroupByFields = new List<string>();

            if (grouping != null)
            {
                var fieldList = grouping.GetFieldList().ToList();
                if (fieldList.Count > 0)
                {
                    // Kept in the grouping's own field order, because that order sets the
                    // hierarchy levels. Duplicate fields are kept as duplicates, so they do not
                    // change the count check.
                    validatedGroupByFields.AddRange(fieldList.Where(f => groupableProperties.ContainsKey(f)));
                }
                // Dropping any field marks the grouping invalid, but the remaining fields are
                // still used for the query.
                if (validatedGroupByFields.Count != fieldList.Count)
                {
                    groupingGood = false;
                }
            }
            else if (groupingId != null)
            {
                // An id whose grouping could not be found is invalid. The query then runs with no
                // grouping and an empty field list.
                groupingGood = false;
            }
            return groupingGood;
        }

        /// <summary>
        /// Async form of ValidateGrouping with the same rules. It returns the values as a tuple
        /// because async methods cannot have out parameters.
        /// </summary>
        protected async Task<(bool groupingGood, TakeoffGrouping grouping, List<string> validatedGroupByFields)> ValidateGroupingAsync(int? groupingId, IDictionary<string, string> groupableProperties)
        {
            // The same lookup as the synchronous version, awaited. There is still no lookup when
            // the id is null.
            TakeoffGrouping grouping = groupingId.HasValue ? await _takeoffGroupingService.GetByIdDapperAsync(groupingId.Value) : null;
            var groupingGood = true;
            var validatedGroupByFields = new List<string>();

            if (grouping != null)
            {
                var fieldList = grouping.GetFieldList().ToList();
                if (fieldList.Count > 0)
                {
                    validatedGroupByFields.AddRange(fieldList.Where(f => groupableProperties.ContainsKey(f)));
                }
                if (validatedGroupByFields.Count != fieldList.Count)
                {
                    groupingGood = false;
                }
            }
            else if (groupingId != null)
            {
                groupingGood = false;
            }

            // The tuple order matches the deconstruction in GetDataAsync: validity, grouping, then
            // the surviving fields.
            return (groupingGood, grouping, validatedGroupByFields);
        }
    }
}
