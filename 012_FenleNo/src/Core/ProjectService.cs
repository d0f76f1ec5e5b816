using System.Data;
using System.Diagnostics.CodeAnalysis;
using Assemble.Common.Core.Security;
using Assemble.Data.Interfaces;
using Assemble.Domain;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.BusinessObjects.ProjectAssembleProperties;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Integration;
using Assemble.Domain.Interfaces;
using Assemble.Domain.Persistence;
using Assemble.Domain.Utility;
using Assemble.Public;
using Assemble.Public.Data;
using Assemble.Public.Data.Projects;
using Assemble.Public.Logging;
using FenleNo.Interfaces;
using FenleNo.Licensing;
using Dapper;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using FederatedColumnCatalog = Assemble.Data.Readers.FederatedColumnCatalog;
using ProjectAssembleProperties = Assemble.Domain.BusinessObjects.ProjectAssembleProperties;
using ProjectConfigSetting = Assemble.Domain.Entities.ProjectConfigSetting;
using Project = Assemble.Domain.Entities.Project;
using Model = Assemble.Domain.Entities.Model;
using ModelVersion = Assemble.Domain.Entities.ModelVersion;
using FederatedView = Assemble.Domain.BusinessObjects.FederatedView;
using SharedView = Assemble.Domain.BusinessObjects.SharedView;
using SharedViewsProject = Assemble.Domain.Entities.SharedViewsProject;
using RuleSet = Assemble.Domain.BusinessObjects.RuleSet;
using Category = Assemble.Domain.Entities.Category;
using ConfigurationSetting = Assemble.Domain.Entities.ConfigurationSetting;
using AuditEvent = Assemble.Domain.Entities.AuditEvent;
using Unit = Assemble.Domain.Entities.Unit;
using PropertyType = Assemble.Domain.BusinessObjects.PropertyType;

namespace FenleNo.Core;

/// <summary>
/// Builds on the generic data service for Project and passes the project repository to the base. It
/// also keeps that repository in _projectRepository, so the overridden lookups and deletes call the
/// repository directly instead of the base implementation.
/// </summary>
public class ProjectService : DataService<Project>, IProjectService
{
    /// <summary>
    /// One logger shared by all instances. It reports warnings from the visibility-rule unit update
    /// and from creating the default column persistence setting.
    /// </summary>
    private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

    /// <summary>
    /// Read only by GetTakeoffViewToFederatedViewMapping, which runs its SQL through Dapper on this
    /// connection.
    /// </summary>
    private readonly IDbConnection _connection;
    private readonly IFederatedViewRepository _federatedViewRepository;
    private readonly IProjectRepository _projectRepository;
    private readonly IConfigurationSettingRepository _configurationSettingRepository;
    private readonly IUserService _userService;
    /// <summary>
    /// Supplies per-version instance property values for colouring and column catalogs for the
    /// visibility-rule unit update.
    /// </summary>
    private readonly ITakeoffRepository _takeoffRepository;
    private readonly IUnitService _unitService;
    private readonly IVisibilityToggleRepository _visibilityToggleRepository;
    private readonly IProjectAssemblePropertyRepository _projectAssemblePropertyRepository;
    private readonly IIntegrationClientRepository _integrationClientRepository;
    private readonly IModelService _modelService;
    /// <summary>
    /// Read only by GetLicenseInfo.
    /// </summary>
    private readonly ILicenseManager _licenseManager;
    /// <summary>
    /// Loads model versions by id for property colouring and gives the column catalogs used by
    /// HasInstanceColors and the known-setting processing.
    /// </summary>
    private readonly IModelVersionService _modelVersionService;
    private readonly IInstancePropertyOverrideRepository _instancePropertyOverrideRepository;
    private readonly IProjectReferenceRepository _projectReferenceRepository;
    private readonly IProjectUnitRepository _projectUnitRepository;
    /// <summary>
    /// The current request's user gives the client organization whose id is used when member
    /// profiles are loaded.
    /// </summary>
    private readonly IUserRequestContext _userRequestContext;
    /// <summary>
    /// Read only by the last-approved audit event lookups.
    /// </summary>
    private readonly IAuditEventRepository _auditEventRepository;

    /// <summary>
    /// Exact-cased setting type names written onto config settings. ProcessKnownSetting matches the
    /// lowercased request value against lowercase literals and then stores these forms.
    /// </summary>
    private const string MAXIMIZEROWSIZE = "MaximizeRowSize";
    private const string COLUMNPERSISTENCE = "ColumnPersistence";

    /// <summary>
    /// Stores each dependency in a field. The repository goes both to the base service and to
    /// _projectRepository, so both refer to the same instance.
    /// </summary>
    public ProjectService(IProjectRepository repository, IFederatedViewRepository federatedViewRepository,
        IUserService userService, IConfigurationSettingRepository configurationSettingRepository,
        IDbConnection connection, ITakeoffRepository takeoffRepository, IUnitService unitService,
        IVisibilityToggleRepository visibilityToggleRepository,
        IProjectAssemblePropertyRepository projectAssemblePropertyRepository,
        IIntegrationClientRepository integrationClientRepository, IModelService modelService,
        ILicenseManager licenseManager, IModelVersionService modelVersionService,
        IInstancePropertyOverrideRepository instancePropertyOverrideRepository,
        IProjectReferenceRepository projectReferenceRepository, IProjectUnitRepository projectUnitRepository,
        IUserRequestContext userRequestContext, IAuditEventRepository auditEventRepository) : base(repository)
    {
        _projectRepository = repository;
        _federatedViewRepository = federatedViewRepository;
        _configurationSettingRepository = configurationSettingRepository;
        _connection = connection;
        _userService = userService;
        _takeoffRepository = takeoffRepository;
        _unitService = unitService;
        _visibilityToggleRepository = visibilityToggleRepository;
        _projectAssemblePropertyRepository = projectAssemblePropertyRepository;
        _integrationClientRepository = integrationClientRepository;
        _modelService = modelService;
        _licenseManager = licenseManager;
        _modelVersionService = modelVersionService;
        _instancePropertyOverrideRepository = instancePropertyOverrideRepository;
        _projectReferenceRepository = projectReferenceRepository;
        _projectUnitRepository = projectUnitRepository;
        _userRequestContext = userRequestContext;
        _auditEventRepository = auditEventRepository;
    }

    //use Build instead but leaving this for deserialization purposes
    public override bool Create(Project item)
    {
        // Sends creation through Build so a deserialized project gets the same approval flag,
        // copied properties and default setting. The caller receives true whenever Build finishes
        // without throwing, whatever Build itself returned.
        Build(item);
        return true;
    }

    public override bool Build(Project project)
    {
        // Approval has to be set before base.Build stores the project. When UseApprovalWorkflow
        // parses as true, new projects start unapproved. When the setting is missing or not a
        // valid boolean, the workflow counts as off and the project is approved.
        project.IsApproved = !IsProjectApprovalWorkflowEnabled();

        // The steps after this read project.Id. If the id is still 0 here, the default-setting
        // step returns without doing anything.
        var result = base.Build(project);
        // Properties are copied into the new project first, then property groups and their
        // associations.
        _projectRepository.CopyAssemblePropertiesIntoProject(project.Id);
        _projectRepository.CopyAssemblePropertyGroupAndAssociationsIntoProject(project.Id);
        // This step logs its failures instead of throwing, so Build can still return the base
        // result for a project that has no default ColumnPersistence setting.
        CreateDefaultProjectColumnPersistenceSetting(project.Id);

        return result;
    }

    public override bool Delete(Project item)
    {
        // Goes straight to the project repository instead of the base service's delete.
        return _projectRepository.Delete(item);
    }

    public override async Task<bool> DeleteAsync(Project item, CancellationToken cancellationToken = default)
    {
        // ConfigureAwait(false) lets the continuation run without returning to the captured
        // synchronization context.
        var result = await _projectRepository.DeleteAsync(item).ConfigureAwait(false);
        return result;
    }

    /// <summary>Updates the dimension unit type.</summary>
    /// <param name="projectId">The project identifier.</param>
    /// <param name="type">The dimension unit type to update to.</param>
    public void UpdateDimensionUnitType(int projectId, DimensionUnitTypes type)
    {
        // Metric sets the project's unit rows to the default metric set. Any other type removes
        // all of the project's unit rows and inserts nothing.
        if (type == DimensionUnitTypes.Metric)
        {
            var metricDefaultProjectUnits = _projectUnitRepository.GetDefaultMetricProjectUnits();
            var existingProjectUnits = _projectUnitRepository.FindAllForProject(projectId).ToList();

            //if the metric default units are the same as the existing units, do nothing
            if (metricDefaultProjectUnits.All(d =>
                    existingProjectUnits.Any(x => d.Id == x.Id)))
            {
                return;
            }

            // Deleting first keeps the inserted defaults from sitting next to rows left over from
            // before. As a result, any custom units on the project are dropped as well.
            _projectUnitRepository.DeleteAll(projectId);
            _projectUnitRepository.InsertDefaultMetricProjectUnits(projectId);
        }
        else
        {
            // For a non-metric type the project ends up with no project unit rows at all.
            _projectUnitRepository.DeleteAll(projectId);
        }
    }

    /// <summary>
    /// Overrides the base lookup so that finding by id uses the repository's GetById. GetById below
    /// is the nullable-typed twin of this method.
    /// </summary>
    public override Project FindById(int projectId)
    {
        return _projectRepository.GetById(projectId);
    }

    public override async Task<Project> FindByIdAsync(int projectId)
    {
        var result = await _projectRepository.GetByIdAsync(projectId);
        return result;
    }

    public IEnumerable<Project> FindAllActive()
    {
        // Active means not archived. FindAllArchived below uses the opposite predicate, so every
        // project falls into exactly one of the two sets.
        return FindBy(x => !x.IsArchived);
    }

    public IEnumerable<Project> FindAllArchived()
    {
        return FindBy(x => x.IsArchived);
    }

    public IEnumerable<Project> FindAllActiveAuthenticatedProjects(int userId)
    {
        // Loads the user by id and then filters in memory. Every active project is read, and each
        // is kept only if CanAccessProject accepts its id. ToArray runs the filter once, so
        // enumerating the result again doesn't query again.
        var user = _userService.FindById(userId);
        return FindAllActive().Where(activeProject => user.CanAccessProject(activeProject.Id)).ToArray();
    }

    public IEnumerable<Project> FindAllActiveAuthenticatedProjects(User user)
    {
        var results = FindAllActive();
        // Same in-memory access filter as the id overload, but it uses the User object passed in
        // instead of loading one.
        var filtered = results.Where(activeProject => user.CanAccessProject(activeProject.Id)).ToList();
        return filtered.ToArray();
    }

    public IEnumerable<Project> FindAllArchivedAuthenticatedProjects(User user)
    {
        var results = FindAllArchived();
        // The lambda parameter is called activeProject, but the projects here come from the
        // archived set.
        var filtered = results.Where(activeProject => user.CanAccessProject(activeProject.Id)).ToList();
        return filtered.ToArray();
    }

    public List<ConfigurationSetting> GetClientConfigurationSettings()
    {
        // Passes through to the repository's client-scoped configuration settings.
        return _configurationSettingRepository.GetClientSettings();
    }

    public async Task<List<ConfigurationSetting>> GetClientConfigurationSettingsAsync()
    {
        var result = await _configurationSettingRepository.GetClientSettingsAsync();
        return result;
    }

    public string? GetConfigurationSettingValueOrDefault(string key, string? fallback = null)
    {
        var item = _configurationSettingRepository.GetByKey(key);
        // Returns the fallback only when no setting row exists for the key. A row whose Value is
        // null or empty returns that value, not the fallback.
        return item == null ? fallback : item.Value;
    }

    public async Task<string?> GetConfigurationSettingValueOrDefaultAsync(string key, string? fallback = null)
    {
        var item = await _configurationSettingRepository.GetByKeyAsync(key);
        return item == null ? fallback : item.Value;
    }

    public bool GetConfigurationSettingBooleanValueOrDefault(string key, bool fallback = false)
    {
        var item = _configurationSettingRepository.GetByKey(key);
        // bool.TryParse ignores case and surrounding whitespace. It fails on a missing row, a null
        // value or any other text. For example, " True " gives true, while "yes" or "1" gives the
        // fallback.
        return !bool.TryParse(item?.Value, out var result) ? fallback : result;
    }

    public async Task<bool> GetConfigurationSettingBooleanValueOrDefaultAsync(string key, bool fallback = false)
    {
        var item = await _configurationSettingRepository.GetByKeyAsync(key);
        // Same parsing rules as the synchronous version. Only the repository read is awaited.
        return !bool.TryParse(item?.Value, out var result) ? fallback : result;
    }


    /// <summary>
    /// Returns a value indicating, if true, that newly created or recent updated new projects should not be
    /// approved by default, excluded from other users in the tenant if the project is not available in the Hub
    /// API, e.g., /project/listProject.
    /// </summary>
    public bool IsProjectApprovalWorkflowEnabled() =>
        GetConfigurationSettingBooleanValueOrDefault("UseApprovalWorkflow", false);

    /// <summary>
    /// Reads the same key with the same false default as IsProjectApprovalWorkflowEnabled, so both
    /// paths agree on approval.
    /// </summary>
    public async Task<bool> IsProjectApprovalWorkflowEnabledAsync()
    {
        var result = await GetConfigurationSettingBooleanValueOrDefaultAsync("UseApprovalWorkflow", false);
        return result;
    }

    public Dictionary<string, IntegrationClient[]> GetEnabledIntegrationClients()
    {
        var results = _integrationClientRepository.GetEnabledIntegrationClients();
        // Groups enabled clients by ClientId, so each key lists every enabled client with that id.
        // For example, two rows with ClientId "a" give one entry "a" that holds a two-element
        // array. ToDictionary rejects a null key, so a client with no ClientId makes this throw.
        return results.GroupBy(ic => ic.ClientId).ToDictionary(g => g.Key, g => g.ToArray());
    }

    public async Task<Dictionary<string, IntegrationClient[]>> GetEnabledIntegrationClientsAsync()
    {
        var results = await _integrationClientRepository.GetEnabledIntegrationClientsAsync();
        return results.GroupBy(ic => ic.ClientId).ToDictionary(g => g.Key, g => g.ToArray());
    }

    public IEnumerable<Project> GetAuthenticatedProjects(User user, bool? active)
    {
        // A null user is rejected before any query runs.
        if (user == null)
            throw new ArgumentNullException(nameof(user));

        // Users who may access any project get the query that filters only by the active flag.
        // Everyone else gets the query scoped to their user id. The nullable active value is
        // passed through unchanged in both cases.
        return user.CanAccessAnyProject()
            ? _projectRepository.GetAuthenticatedProjects(active)
            : _projectRepository.GetAuthenticatedProjects(user.Id, active);
    }

    public async Task<IEnumerable<Project>> GetAuthenticatedProjectsAsync(User user, bool? active)
    {
        if (user == null)
            throw new ArgumentNullException(nameof(user));

        // Same branching as the synchronous version. Only the chosen repository call is awaited.
        var result = user.CanAccessAnyProject()
            ? await _projectRepository.GetAuthenticatedProjectsAsync(active)
            : await _projectRepository.GetAuthenticatedProjectsAsync(user.Id, active);

        return result;
    }

    public bool GetLicenseInfo()
    {
        // Asks the license manager for license info with a false argument and returns only whether
        // usage is at or over the licensed limit. The rest of the license info is discarded.
        var info = _licenseManager.GetLicenseInfo(false);
        return info.IsAtOrOverLicense;
    }

    public AuditEvent? GetLastApprovedAuditEvent(int projectId)
    {
        // Requests at most one ApprovedProject event for the project. When none exists,
        // FirstOrDefault returns null.
        return _auditEventRepository.GetTopAuditEventsForProject(EventType.ApprovedProject, projectId, 1).FirstOrDefault();
    }

    public async Task<AuditEvent?> GetLastApprovedAuditEventAsync(int projectId)
    {
        // Same single-event request as the synchronous version. An empty result gives null.
        var results = await _auditEventRepository.GetTopAuditEventsForProjectAsync(EventType.ApprovedProject, projectId, 1);
        return results.FirstOrDefault();
    }

    public Project? GetById(int id)
    {
        return _projectRepository.GetById(id);
    }

    public async Task<Project?> GetByIdAsync(int id)
    {
        var result = await _projectRepository.GetByIdAsync(id);
        return result;
    }

    public async Task<Project?> GetByIdAsync(int id, CancellationToken cancellation)
    {
        // Passes the token to the repository so the lookup can be cancelled.
        var result = await _projectRepository.GetByIdAsync(id, cancellation);
        return result;
    }

    public ColorMap GetColorMap(int projectId, string propertyName)
    {
        // Returns the stored colour map for one property of the project as the repository gives
        // it, without the ProjectColorMap wrapper that colouring uses.
        return _projectRepository.GetColorMap(projectId, propertyName);
    }

    public async Task<ColorMap?> GetColorMapAsync(int projectId, string propertyName)
    {
        var result = await _projectRepository.GetColorMapAsync(projectId, propertyName);
        return result;
    }

    public void DeleteColorMap(int id, string propertyName)
    {
        // Removes the stored colour map for one property of the given project id.
        _projectRepository.DeleteColorMap(id, propertyName);
    }

    public async Task DeleteColorMapAsync(int id, string propertyName)
    {
        await _projectRepository.DeleteColorMapAsync(id, propertyName);
    }

    /// <summary>
    /// Merges one model version's instance values into the dictionary shared across all versions of
    /// a GetPropertyColors call. Each distinct value gets one entry and one colour, and the
    /// instances under it are grouped by version id. Values are visited in ordinal order, so they
    /// reach GetColor in a fixed sequence for the same data.
    /// </summary>
    private void AddVersionPropertyColors(
        Dictionary<string, PropertyValueColor> propertyValueColors,
        ProjectColorMap projectColorMap,
        ModelVersion modelVersion,
        int? assemblyCodeProjectId,
        string propertyName,
        RuleSet rules)
    {
        // Get the distinct values and the model instance
        // that a color should be assigned to
        foreach (Tuple<long, long, string> instanceValue in _takeoffRepository.GetInstancePropertyValues(
                     modelVersion, propertyName, assemblyCodeProjectId, rules)
                     .OrderBy(i => i.Item3, StringComparer.Ordinal))
        {
            // In each tuple, Item1 is the instance id and Item3 the property value. Item2 is not
            // read here.
            long instanceId = instanceValue.Item1;
            string? propertyValue = instanceValue.Item3;

            // Add a color for the value
            if (!propertyValueColors.TryGetValue(propertyValue, out PropertyValueColor? propertyValueColor))
            {
                propertyValueColor = new PropertyValueColor
                {
                    Value = propertyValue,
                    // Get the color from the map
                    Color = projectColorMap.GetColor(propertyValue),
                    VersionInstances = new Dictionary<long, List<long>>()
                };
                propertyValueColors[propertyValue] = propertyValueColor;
            }

            // Add the instance to the valueColor
            if (!propertyValueColor.VersionInstances.TryGetValue(modelVersion.Id, out List<long>? instances))
            {
                instances = new List<long>();
                propertyValueColor.VersionInstances[modelVersion.Id] = instances;
            }

            // Every tuple adds its instance id. A repeated tuple would add the same id twice to
            // the bucket.
            instances.Add(instanceId);
        }
    }

    /// <summary>
    /// Asynchronous twin of AddVersionPropertyColors. It awaits the whole value list and then
    /// applies the same ordinal ordering and grouping.
    /// </summary>
    private async Task AddVersionPropertyColorsAsync(
        Dictionary<string, PropertyValueColor> propertyValueColors,
        ProjectColorMap projectColorMap,
        ModelVersion modelVersion,
        int? assemblyCodeProjectId,
        string propertyName,
        RuleSet rules)
    {
        // Get the distinct values and the model instance
        // that a color should be assigned to
        var instanceValues = await _takeoffRepository.GetInstancePropertyValuesAsync(
            modelVersion, propertyName, assemblyCodeProjectId, rules);
        // Ordinal ordering gives the same sequence of colour requests as the synchronous path for
        // the same data.
        foreach (Tuple<long, long, string> instanceValue in instanceValues.OrderBy(i =>
                     i.Item3, StringComparer.Ordinal))
        {
            long instanceId = instanceValue.Item1;
            string? propertyValue = instanceValue.Item3;

            // Add a color for the value
            if (!propertyValueColors.TryGetValue(propertyValue, out PropertyValueColor? propertyValueColor))
            {
                propertyValueColor = new PropertyValueColor
                {
                    Value = propertyValue,
                    // Get the color from the map
                    Color = projectColorMap.GetColor(propertyValue),
                    VersionInstances = new Dictionary<long, List<long>>()
                };
                propertyValueColors[propertyValue] = propertyValueColor;
            }

            // Add the instance to the valueColor
            if (!propertyValueColor.VersionInstances.TryGetValue(modelVersion.Id, out List<long>? instances))
            {
                instances = new List<long>();
                propertyValueColor.VersionInstances[modelVersion.Id] = instances;
            }

            instances.Add(instanceId);
        }
    }

    /// <summary>
    /// <para>
    /// Get distinct values for a property among model versions and
    /// return the color for each distinct property value.
    /// </para>
    /// <para>
    /// The instances for each property value are included.  The instances are aggregated
    /// by model version.
    /// </para>
    /// <para>
    /// The color mapping for a project is stored.  If a property value has
    /// a color mapping this color is returned., otherwise a new random color
    /// is assigned for that property value.  The color mapping is then stored
    /// for the project more instances or model versions with the value may assemble
    /// with the same color.
    /// </para>
    /// <para>
    /// This method also returns all values and colors whether model versions
    /// are loaded or not.  Unloaded model versions will return values
    /// and colors and the client can determine whether to load the values
    /// into the model.
    /// </para>
    /// </summary>
    public List<PropertyValueColor> GetPropertyColors(
        int projectId,
        IEnumerable<int> modelVersionIds,
        int? assemblyCodeProjectId,
        string propertyName,
        RuleSet rules)
    {
        // Collects one entry per distinct value across all requested versions and is shared with
        // AddVersionPropertyColors. The keys compare case-sensitively, so "steel" and "Steel" get
        // separate colours.
        Dictionary<string, PropertyValueColor> propertyValueColors = new Dictionary<string, PropertyValueColor>();
        // Loads the stored map once, before any version is read, so colours assigned while reading
        // one version are reused for the later versions.
        ProjectColorMap projectColorMap = GetProjectColorMap(projectId, propertyName);

        // Looks up each id on its own and keeps the input order. FirstOrDefault gives null for an
        // id that has no version.
        var versions = modelVersionIds.Select(id => _modelVersionService.GetById(new[] { id }).FirstOrDefault()).ToList();
        // When rules are given, they are adjusted against the loaded versions before any values
        // are queried. The same adjusted RuleSet is then passed to every version's query.
        rules?.RemoveSourceIdAllConditions(versions);

        // Becomes true once any version accepts the property name. It decides whether the call
        // fails below.
        bool foundProperty = false;
        foreach (var modelVersion in versions)
        {
            // A version is queried only when its catalog knows the property as metadata or as a
            // data-tree level. Names that start with the assembly-code level prefix, and the name
            // "ColorOverrides", are accepted for every version regardless of its catalog.
            IModelVersionColumnCatalog columnCatalog = _takeoffRepository.GetColumnCatalog(modelVersion);
            // assembly code level property names start with 
            //   "level{assemblyCodeProjectId}" (eg. "level2")
            if (columnCatalog.MetadataDictionary.ContainsKey(propertyName) ||
                propertyName.StartsWith(Constants.AssemblyCodeLevelPropertyNamePrefix) ||
                propertyName == "ColorOverrides" ||
                columnCatalog.DataTreeLevelDictionary.ContainsKey(propertyName))
            {
                foundProperty = true;
                AddVersionPropertyColors(propertyValueColors, projectColorMap, modelVersion,
                    assemblyCodeProjectId, propertyName, rules);
            }
        }

        // Throws when no version accepted the name. This includes an empty modelVersionIds,
        // because then the loop never runs.
        if (!foundProperty)
            throw new ArgumentException(
                $"Requested property '{propertyName}' not found in any model version", "propertyName");

        // Only store the color map if something was assigned a new color
        if (projectColorMap.IsColorMapUpdated)
        {
            UpdateColorMap(projectId, projectColorMap.Colors);
        }

        // Return an array sorted by property name
        return propertyValueColors.Values.OrderBy(pc => pc.Value, StringComparer.Ordinal).ToList();
    }

    public async Task<List<PropertyValueColor>> GetPropertyColorsAsync(
        int projectId,
        IEnumerable<int> modelVersionIds,
        int? assemblyCodeProjectId,
        string propertyName,
        RuleSet rules)
    {
        // Asynchronous twin of GetPropertyColors with the same checks, save rule and ordering.
        Dictionary<string, PropertyValueColor> propertyValueColors = new();
        var projectColorMap = await GetProjectColorMapAsync(projectId, propertyName);

        var versions = new List<ModelVersion>();
        // Versions are loaded one at a time, in input order. A missing id adds null, as in the
        // synchronous version.
        foreach (var id in modelVersionIds)
        {
            var version = (await _modelVersionService.GetByIdAsync(new[] { id })).FirstOrDefault();
            versions.Add(version);
        }

        rules?.RemoveSourceIdAllConditions(versions);

        var foundProperty = false;
        foreach (var modelVersion in versions)
        {
            IModelVersionColumnCatalog columnCatalog = await _takeoffRepository.GetColumnCatalogAsync(modelVersion);
            // assembly code level property names start with 
            //   "level{assemblyCodeProjectId}" (eg. "level2")
            if (columnCatalog.MetadataDictionary.ContainsKey(propertyName) ||
                propertyName.StartsWith(Constants.AssemblyCodeLevelPropertyNamePrefix) ||
                propertyName == "ColorOverrides" ||
                columnCatalog.DataTreeLevelDictionary.ContainsKey(propertyName))
            {
                foundProperty = true;
                await AddVersionPropertyColorsAsync(propertyValueColors, projectColorMap, modelVersion,
                    assemblyCodeProjectId, propertyName, rules);
            }
        }

        // Same failure rule as the synchronous version, so empty input throws here as well.
        if (!foundProperty)
            throw new ArgumentException(
                $"Requested property '{propertyName}' not found in any model version", "propertyName");

        // Only store the color map if something was assigned a new color
        if (projectColorMap.IsColorMapUpdated)
        {
            await UpdateColorMapAsync(projectId, projectColorMap.Colors);
        }

        return propertyValueColors.Values.OrderBy(pc => pc.Value, StringComparer.Ordinal).ToList();
    }

    public ProjectColorMap GetProjectColorMap(int projectId, string propertyName)
    {
        // Wraps the stored colour map for one property in a ProjectColorMap, which hands out
        // colours and tracks whether new ones were assigned.
        return new ProjectColorMap(_projectRepository.GetColorMap(projectId, propertyName));
    }

    public async Task<ProjectColorMap> GetProjectColorMapAsync(int projectId, string propertyName)
    {
        var colorMap = await _projectRepository.GetColorMapAsync(projectId, propertyName);
        return new ProjectColorMap(colorMap);
    }

    public ColorMap UpdateColorMap(int id, ColorMap colorMap)
    {
        // The id is the project id, as GetPropertyColors passes it. The whole ColorMap given is
        // handed to the repository, and the repository's returned map is passed back.
        return _projectRepository.UpdateProjectColors(id, colorMap);
    }

    public async Task<ColorMap> UpdateColorMapAsync(int id, ColorMap colorMap)
    {
        return await _projectRepository.UpdateProjectColorsAsync(id, colorMap);
    }

    public IEnumerable<Model> GetModels(int id)
    {
        return _projectRepository.GetModels(id);
    }

    /// <summary>
    /// Maps each takeoff view of the project's models to a federated view that references it.
    /// </summary>
    public IDictionary<int, int> GetTakeoffViewToFederatedViewMapping(int projectId)
    {
        // The CTE keeps only the highest FederatedView Id per TakeoffViewId. When several
        // federated views point at one takeoff view, only that one counts. Because the CTE yields
        // one row per TakeoffViewId, each takeoff view id appears at most once. The query is
        // buffered, so all rows are read before the dynamic columns are cast to int keys and
        // values.
        return _connection.Query(@"
                ;with FederatedView_CTE (FederatedViewId, TakeoffViewId)
                as
                (
	                select 
		                max(Id) as FederatedViewId,
		                TakeoffViewId
	                from FederatedView
	                where TakeoffViewId is not null
	                group by TakeoffViewId
                )

                select 
	                tv.Id TakeoffViewId,
	                f.FederatedViewId
                from TakeoffView tv
                inner join FederatedView_CTE f
	                on tv.Id = f.TakeoffViewId
                inner join Model m
	                on m.Id = tv.ModelId
                where m.ProjectId =  @projectId",
            new { projectId },
            buffered: true
        ).ToDictionary(row => (int)row.TakeoffViewId, row => (int)row.FederatedViewId);
    }

    public async Task<IEnumerable<Model>> GetModelsAsync(int id, CancellationToken cancellationToken = default)
    {
        var result = await _projectRepository.GetModelsAsync(id, cancellationToken);
        return result;
    }

    /// <summary>
    /// Gets the takeoff views.
    /// </summary>
    public IEnumerable<TakeoffView> GetViews(int id)
    {
        // Passes through to the repository's takeoff views for the given project id.
        return _projectRepository.GetViews(id);
    }

    public async Task<IEnumerable<TakeoffView>> GetViewsAsync(int id)
    {
        var result = await _projectRepository.GetViewsAsync(id);
        return result;
    }

    public IEnumerable<FederatedView> GetFederatedViews(int projectId)
    {
        // Returns all federated views of the project. GetShareableViews below asks the same
        // repository for the shareable subset.
        return _federatedViewRepository.GetProjectViews(projectId);
    }

    public async Task<IEnumerable<FederatedView>> GetFederatedViewsAsync(int projectId)
    {
        var result = await _federatedViewRepository.GetProjectViewsAsync(projectId);
        return result;
    }

    public IEnumerable<FederatedView> GetShareableViews(int projectId)
    {
        return _federatedViewRepository.GetProjectShareableViews(projectId);
    }

    public async Task<IEnumerable<FederatedView>> GetShareableViewsAsync(int projectId)
    {
        var result = await _federatedViewRepository.GetProjectShareableViewsAsync(projectId);
        return result;
    }

    public IEnumerable<SharedView> CreateSharedViews(User user, int projectId, IEnumerable<int> viewIds,
        string? clientId = null)
    {
        // The repository creates the shared views for the given view ids, user and optional client
        // id, and returns them.
        return _federatedViewRepository.CreateSharedViews(user, projectId, viewIds, clientId);
    }

    public async Task<IEnumerable<SharedView>> CreateSharedViewsAsync(User user, int projectId,
        IEnumerable<int> viewIds, string? clientId = null)
    {
        var result = await _federatedViewRepository.CreateSharedViewsAsync(user, projectId, viewIds, clientId);
        return result;
    }


    public FederatedView GetFederatedView(int viewId)
    {
        return _federatedViewRepository.GetView(viewId);
    }

    public async Task<FederatedView> GetFederatedViewAsync(int viewId)
    {
        var result = await _federatedViewRepository.GetViewAsync(viewId);
        return result;
    }

    public SharedView GetSharedView(Guid token)
    {
        // Looks up a shared view by its Guid token instead of a numeric id.
        return _federatedViewRepository.GetSharedView(token);
    }

    public async Task<SharedView> GetSharedViewAsync(Guid token)
    {
        var result = await _federatedViewRepository.GetSharedViewAsync(token);
        return result;
    }

    /// <summary>
    /// Lists project members without cloud administrators or orphaned profiles.
    /// </summary>
    public IEnumerable<UserRole> GetMembers(int id)
    {
        // The list is materialized so that SetProfiles works on the same User objects that the
        // filter below reads.
        var authorizedUsers = _projectRepository.GetMembers(id).ToList();

        // Profiles are loaded for the client organization of the user making the current request,
        // not of each member.
        _userService.SetProfiles(authorizedUsers.Select(x => x.User), _userRequestContext.User.GetClientOrganization().OrganizationId);

        // The filter is lazy. It reads each member's Profile when the result is enumerated.
        return authorizedUsers.Where(x => !x.User.Profile.IsCloudAdministrator && !x.User.Profile.IsOrphaned);
    }

    public async Task<IEnumerable<UserRole>> GetMembersAsync(int id)
    {
        var result = await _projectRepository.GetMembersAsync(id);
        // Materializes the members so that SetProfilesAsync and the filter below work on the same
        // objects.
        var authorizedUsers = result?.ToList();

        await _userService.SetProfilesAsync(authorizedUsers.Select(x => x.User),
            _userRequestContext.User.GetClientOrganization().OrganizationId);

        return authorizedUsers.Where(x => !x.User.Profile.IsCloudAdministrator && !x.User.Profile.IsOrphaned);
    }

    public UserRole GetMember(int id, int userId)
    {
        // The profile loader is attached only when a user role with a user came back. Otherwise
        // the role, or null, is returned as is.
        var userRole = _projectRepository.GetMember(id, userId);
        if (userRole?.User != null)
        {
            _userService.SetProfileLoader(userRole.User);
        }

        return userRole;
    }

    public async Task<UserRole> GetMemberAsync(int id, int userId)
    {
        var userRole = await _projectRepository.GetMemberAsync(id, userId);
        if (userRole?.User != null)
        {
            await _userService.SetProfileLoaderAsync(userRole.User);
        }

        return userRole;
    }


    public UserRole? UpdateMembership(int id, int userId, int roleId)
    {
        // The repository applies the new role id and returns the updated membership. Its user gets
        // a profile loader, as in GetMember.
        var userRole = _projectRepository.UpdateMembership(id, userId, roleId);
        if (userRole?.User != null)
        {
            _userService.SetProfileLoader(userRole.User);
        }

        return userRole;
    }

    public async Task<UserRole> UpdateMembershipAsync(int id, int userId, int roleId)
    {
        var userRole = await _projectRepository.UpdateMembershipAsync(id, userId, roleId);
        if (userRole?.User != null)
        {
            await _userService.SetProfileLoaderAsync(userRole.User);
        }

        return userRole;
    }

    public bool DeleteMembership(int id, int userId)
    {
        // Returns the repository's result for removing the user from the project.
        return _projectRepository.DeleteMembership(id, userId);
    }

    public async Task<bool> DeleteMembershipAsync(int id, int userId)
    {
        var result = await _projectRepository.DeleteMembershipAsync(id, userId);
        return result;
    }

    /// <summary>Updates the dimension unit type by project using Dapper.</summary>
    /// <param name="projectId">The project identifier.</param>
    /// <param name="type">The dimension unit type to update to.</param>
    /// <returns>The Project with the updated dimension unit type.</returns>
    public Project UpdateUnitTypeDapper(int projectId, DimensionUnitTypes type)
    {
        // Changes only the project's stored unit type. The project's unit rows are changed
        // separately by UpdateDimensionUnitType.
        return _projectRepository.UpdateUnitType(projectId, type);
    }

    public async Task<Project> UpdateUnitTypeDapperAsync(int projectId, DimensionUnitTypes type)
    {
        var result = await _projectRepository.UpdateUnitTypeAsync(projectId, type);
        return result;
    }

    public IEnumerable<Category> FindRevitIdMappedCodes(int id)
    {
        // Returns the categories the repository reports as mapped by Revit id for the project. The
        // data-tree variant below queries a separate repository method.
        return _projectRepository.FindRevitIdMappedCodes(id);
    }

    public IEnumerable<Category> FindRevitIdMappedDataTreeCodes(int id)
    {
        return _projectRepository.FindRevitIdMappedDataTreeCodes(id);
    }

    public async Task<IEnumerable<Category>> FindRevitIdMappedDataTreeCodesAsync(int id)
    {
        var result = await _projectRepository.FindRevitIdMappedDataTreeCodesAsync(id);
        return result;
    }

    public bool UpdateProjectDapper(Project project)
    {
        // Saves the project through the repository's own update instead of the base service and
        // returns its result.
        return _projectRepository.UpdateProject(project);
    }

    public async Task<bool> UpdateProjectDapperAsync(Project project)
    {
        var result = await _projectRepository.UpdateProjectAsync(project);
        return result;
    }

    public ProjectReference GetProjectReference(int projectId, string type)
    {
        // Takes the first reference of the given type when several exist, and null when there are
        // none.
        return _projectReferenceRepository.Get(projectId, type).FirstOrDefault();
    }

    public Task<ProjectReference?> GetProjectReferenceAsync(int projectId, string type)
    {
        // The repository picks the first match itself, so the list of references is not loaded
        // here.
        return _projectReferenceRepository.GetFirstAsync(projectId, type);
    }

    public void UpdateVisibilityRulesUnits(FederatedView view, bool toReferenceUnits)
    {
        // Wraps a single view in an array so one and many views follow the same path.
        UpdateVisibilityRulesUnits(new[] { view }, toReferenceUnits);
    }

    public async Task UpdateVisibilityRulesUnitsAsync(FederatedView view, bool toReferenceUnits)
    {
        await UpdateVisibilityRulesUnitsAsync(new[] { view }, toReferenceUnits);
    }

    /// <summary>
    /// Converts visibility rule units for each view against the column catalogs of the models the
    /// view shows. toReferenceUnits is passed on unchanged and sets the direction of the
    /// conversion. Views are handled one project at a time, so models and catalogs are loaded once
    /// per project.
    /// </summary>
    public void UpdateVisibilityRulesUnits(IEnumerable<FederatedView> views, bool toReferenceUnits)
    {
        //did not use the prioritized column catalog, but that could work for this
        var hasPropertyRules = views.Where(
            view => view.VisibilityRules != null
                    && view.VisibilityRules.Rules.Any(
                        r => r.PropertyType == PropertyType.Property
                             || r.Constraints.Any(c => c.PropertyType == PropertyType.Property)
                    )
        );

        // Groups the views by ProjectId, so a call with views from projects 3 and 5 loads each
        // project's models once.
        foreach (var viewsByProject in hasPropertyRules.ToLookup(v => v.ProjectId))
        {
            int projectId = viewsByProject.Key;
            var unitLookup = _projectRepository.GetUnitsDictionary(projectId);
            var models = _projectRepository.GetModels(projectId).ToList();
            // Only completed versions can match a view's selection. A selected version that isn't
            // completed adds no catalog, so its model falls back to the active version below.
            var modelVersions = models.SelectMany(model => model.CompletedModelVersions).ToList();

            // The cache is shared by all views of the project. Two views that select version 12
            // read its catalog only once.
            var columnCatalogCache = new Dictionary<int, IModelVersionColumnCatalog>();

            foreach (var view in viewsByProject)
            {
                var catalogs = new List<IModelVersionColumnCatalog>();

                // Get each of the selected model's version's reader
                var selectedVersions = modelVersions
                    .Join(view.SelectedModels,
                        version => version.Id,
                        selectedModel => selectedModel.VersionId,
                        (version, _) => version);

                foreach (var version in selectedVersions)
                {
                    if (!columnCatalogCache.TryGetValue(version.Id, out var catalog))
                    {
                        catalog = _takeoffRepository.GetColumnCatalog(version);
                        columnCatalogCache[version.Id] = catalog;
                    }

                    catalogs.Add(catalog);
                }

                // Get the catalogs for any model where no versions are used
                var missingVersions = models
                    .Where(model => model.ActiveVersion != null &&
                                    catalogs.All(c => c.ModelId != model.Id))
                    .Select(model => model.ActiveVersion);

                foreach (var version in missingVersions)
                {
                    if (!columnCatalogCache.TryGetValue(version.Id, out var catalog))
                    {
                        catalog = _takeoffRepository.GetColumnCatalog(version);
                        columnCatalogCache[version.Id] = catalog;
                    }

                    catalogs.Add(catalog);
                }

                // All the view's catalogs are combined into one federated catalog, and the view's
                // rule set is handed to the unit service with it. Nothing is returned here.
                if (catalogs.Count > 0)
                {
                    _unitService.UpdateRuleSetUnits(view.VisibilityRules,
                        new FederatedColumnCatalog(catalogs),
                        toReferenceUnits);
                }
                else if (view.VisibilityRules.Rules.Any(r => r.TargetId.HasValue))
                {
                    Logger.LogWarning($"{nameof(UpdateVisibilityRulesUnits)} was unable to update rules because the column catalog was empty");
                }
            }
        }
    }

    /// <summary>
    /// Asynchronous twin with the same grouping, cache, fallback to active versions and warning
    /// rule.
    /// </summary>
    public async Task UpdateVisibilityRulesUnitsAsync(IEnumerable<FederatedView> views,
        bool toReferenceUnits)
    {
        //did not use the prioritized column catalog, but that could work for this
        //data does not need includeInvalid, it only works with existing data
        const bool includeInvalid = false;
        var hasPropertyRules = views.Where(
            view => view.VisibilityRules != null
                    && view.VisibilityRules.Rules.Any(
                        r => r.PropertyType == PropertyType.Property
                             || r.Constraints.Any(c => c.PropertyType == PropertyType.Property)
                    )
        );

        foreach (var viewsByProject in hasPropertyRules.ToLookup(v => v.ProjectId))
        {
            int projectId = viewsByProject.Key;
            var unitLookup = await _projectRepository.GetUnitsDictionaryAsync(projectId);
            var projectModels = (await _projectRepository.GetModelsAsync(projectId)).ToList();
            var projectVersions = projectModels.SelectMany(model => model.CompletedModelVersions).ToList();

            var catalogDict = new Dictionary<int, IModelVersionColumnCatalog>();

            foreach (var view in viewsByProject)
            {
                var catalogs = new List<IModelVersionColumnCatalog>();

                // Get each of the selected model's version's reader
                var selectedVersions = projectVersions
                    .Join(view.SelectedModels,
                        z => z.Id,
                        selectedModel => selectedModel.VersionId,
                        (z, _) => z);
                // Selected completed versions are loaded first, so the fallback query below sees
                // their ModelIds.
                foreach (var version in selectedVersions)
                {
                    if (!catalogDict.TryGetValue(version.Id, out var catalog))
                    {
                        catalog = await _takeoffRepository.GetColumnCatalogAsync(version, includeInvalid, default);
                        catalogDict[version.Id] = catalog;
                    }

                    catalogs.Add(catalog);
                }

                // Get the catalogs for any model where no versions are used
                var missingVersions = projectModels
                    .Where(model => model.ActiveVersion != null &&
                                    catalogs.All(c => c.ModelId != model.Id))
                    .Select(model => model.ActiveVersion);

                foreach (var version in missingVersions)
                {
                    if (!catalogDict.TryGetValue(version.Id, out var catalog))
                    {
                        catalog = await _takeoffRepository.GetColumnCatalogAsync(version, includeInvalid, default);
                        catalogDict[version.Id] = catalog;
                    }

                    catalogs.Add(catalog);
                }

                if (catalogs.Count > 0)
                {
                    _unitService.UpdateRuleSetUnits(view.VisibilityRules, new FederatedColumnCatalog(catalogs),
                        toReferenceUnits);
                }
                else if (view.VisibilityRules.Rules.Any(r => r.TargetId.HasValue))
                {
                    // The message uses the synchronous method's name, so both paths log the same
                    // text.
                    Logger.LogWarning($"{nameof(UpdateVisibilityRulesUnits)} was unable to update rules because the column catalog was empty");
                }
            }
        }
    }

    public IEnumerable<IToggle> GetEffectiveToggles(int userId)
    {
        // Returns the visibility toggles the repository reports as effective for the user id.
        var result = _visibilityToggleRepository.ReadEffective(userId);
        return result;
    }

    public IEnumerable<SharedViewsProject> GetShareableViewsProjects(User user)
    {
        // A null user is rejected before any query runs.
        if (user == null)
            throw new ArgumentNullException(nameof(user));

        // Users who may access any project get every project with shareable views, queried by
        // their id. Others get only the projects the repository finds they are authenticated for.
        return user.CanAccessAnyProject()
            ? _projectRepository.GetAllSharedViewsProjects(user.Id)
            : _projectRepository.GetAuthenticatedSharedViewsProjects(user.Id);
    }

    public virtual IEnumerable<SqlColumnInformation> GetProjectAssembleProperties(int projectId)
    {
        // Virtual, as is the lookup-values method below, so a subclass can change which properties
        // a project reports.
        return _projectAssemblePropertyRepository.GetAllProperties(projectId);
    }

    /// <summary>
    /// Returns the repository's properties followed by fixed General entries: Quantity, Unit Cost
    /// and Total Cost with Ids -1 to -3 and display orders 1001 to 1003, then Color Override (-4,
    /// 1004) when the project has instance colours. As an iterator, it does nothing until
    /// enumerated and repeats the repository query and colour check on each enumeration.
    /// </summary>
    public virtual IEnumerable<ProjectAssemblePropertyLookupValues> GetPropertiesWithLookupValues(
        int projectId)
    {
        foreach (var projectAssembleProperty in _projectAssemblePropertyRepository
                     .GetPropertiesWithLookupValues(projectId))
        {
            yield return projectAssembleProperty;
        }

        // These entries are built here, not stored. They carry the requested project id and the
        // Assemble source so callers can treat them like stored properties.
        yield return new ProjectAssemblePropertyLookupValues
        {
            Property = new TakeoffQuantity
            {
                ColumnName = "TakeoffQuantity",
                Display = "Quantity",
                DisplayGroup = "General",
                DisplayOrder = 1001,
                Id = -1,
                IsHidden = false,
                ProjectId = projectId,
                Source = PropertySource.Assemble,
                ShowInEditPanel = true
            }
        };

        yield return new ProjectAssemblePropertyLookupValues
        {
            Property = new Currency
            {
                ColumnName = "UnitCost",
                Display = "Unit Cost",
                DisplayGroup = "General",
                DisplayOrder = 1002,
                Id = -2,
                IsHidden = false,
                ProjectId = projectId,
                Source = PropertySource.Assemble,
                ShowInEditPanel = true
            }
        };

        yield return new ProjectAssemblePropertyLookupValues
        {
            Property = new Currency
            {
                ColumnName = "AssembleTotalCost",
                Display = "Total Cost",
                DisplayGroup = "General",
                DisplayOrder = 1003,
                Id = -3,
                IsHidden = false,
                ProjectId = projectId,
                Source = PropertySource.Assemble,
                ShowInEditPanel = true
            }
        };
        // Checked only after the three fixed entries have been yielded. It loads the project and
        // the column catalogs of its completed versions.
        if (HasInstanceColors(projectId))
        {
            yield return new ProjectAssemblePropertyLookupValues
            {
                Property = new Domain.BusinessObjects.ProjectAssembleProperties.Color
                {
                    ColumnName = "ColorOverrides",
                    Display = "Color Override",
                    DisplayGroup = "General",
                    DisplayOrder = 1004,
                    Id = -4,
                    IsHidden = false,
                    ProjectId = projectId,
                    Source = PropertySource.Assemble,
                    ShowInEditPanel = true
                }
            };
        }
    }

    /// <summary>
    /// Builds the same entries, in the same order, as the iterator version, but all at once into a
    /// list.
    /// </summary>
    public virtual async Task<IEnumerable<ProjectAssemblePropertyLookupValues>>
        GetPropertiesWithLookupValuesAsync(
            int projectId, CancellationToken cancellation = default)
    {
        List<ProjectAssemblePropertyLookupValues> result = new List<ProjectAssemblePropertyLookupValues>();

        foreach (var projectAssembleProperty in await _projectAssemblePropertyRepository
                     .GetPropertiesWithLookupValuesAsync(projectId, cancellation))
        {
            result.Add(projectAssembleProperty);
        }

        result.Add(new ProjectAssemblePropertyLookupValues
        {
            Property = new TakeoffQuantity
            {
                ColumnName = "TakeoffQuantity",
                Display = "Quantity",
                DisplayGroup = "General",
                DisplayOrder = 1001,
                Id = -1,
                IsHidden = false,
                ProjectId = projectId,
                Source = PropertySource.Assemble,
                ShowInEditPanel = true
            }
        });

        result.Add(new ProjectAssemblePropertyLookupValues
        {
            Property = new Currency
            {
                ColumnName = "UnitCost",
                Display = "Unit Cost",
                DisplayGroup = "General",
                DisplayOrder = 1002,
                Id = -2,
                IsHidden = false,
                ProjectId = projectId,
                Source = PropertySource.Assemble,
                ShowInEditPanel = true
            }
        });

        result.Add(new ProjectAssemblePropertyLookupValues
        {
            Property = new Currency
            {
                ColumnName = "AssembleTotalCost",
                Display = "Total Cost",
                DisplayGroup = "General",
                DisplayOrder = 1003,
                Id = -3,
                IsHidden = false,
                ProjectId = projectId,
                Source = PropertySource.Assemble,
                ShowInEditPanel = true
            }
        });
        // Uses the synchronous HasInstanceColors, so this check is not awaited.
        if (HasInstanceColors(projectId))
        {
            result.Add(new ProjectAssemblePropertyLookupValues
            {
                Property = new Domain.BusinessObjects.ProjectAssembleProperties.Color
                {
                    ColumnName = "ColorOverrides",
                    Display = "Color Override",
                    DisplayGroup = "General",
                    DisplayOrder = 1004,
                    Id = -4,
                    IsHidden = false,
                    ProjectId = projectId,
                    Source = PropertySource.Assemble,
                    ShowInEditPanel = true
                }
            });
        }

        return result;
    }

    /// <summary>
    /// True as soon as one completed version of any model has a catalog that reports instance
    /// colours. A project with no models or no completed versions gives false.
    /// </summary>
    public bool HasInstanceColors(int projectId)
    {
        var project = _projectRepository.GetById(projectId);
        return project.Models.Any(m => m.CompletedModelVersions.Any(mv =>
            _modelVersionService.ColumnCatalog(mv).HasInstanceColors));
    }

    public async Task<bool> HasInstanceColorsAsync(int projectId)
    {
        var project = await _projectRepository.GetByIdAsync(projectId);
        // Only the project load is awaited here. The catalog checks run synchronously, as in
        // HasInstanceColors.
        return project.Models.Any(m => m.CompletedModelVersions.Any(mv =>
            _modelVersionService.ColumnCatalog(mv).HasInstanceColors));
    }

    public void SetInstancePropertyOverride(InstancePropertyOverride instancePropertyOverride)
    {
        // Stores the override as given. Nothing here checks for an existing override with the same
        // category and property name.
        _instancePropertyOverrideRepository.Create(instancePropertyOverride);
    }

    public async Task SetInstancePropertyOverrideAsync(InstancePropertyOverride instancePropertyOverride)
    {
        await _instancePropertyOverrideRepository.CreateAsync(instancePropertyOverride);
    }

    public void RemoveInstancePropertyOverride(InstancePropertyOverride instancePropertyOverride)
    {
        // Loads every override and matches in memory on CategoryName and PropertyName only. Other
        // fields of the argument are ignored, and only the first match is deleted.
        var existingInstancePropertyOverride = _instancePropertyOverrideRepository.GetAll().FirstOrDefault(
            x => x.CategoryName == instancePropertyOverride.CategoryName
                 && x.PropertyName == instancePropertyOverride.PropertyName);

        // When nothing matches, the call returns without doing anything and without an error.
        if (existingInstancePropertyOverride != null)
        {
            _instancePropertyOverrideRepository.Delete(existingInstancePropertyOverride);
        }
    }

    public async Task RemoveInstancePropertyOverrideAsync(InstancePropertyOverride instancePropertyOverride)
    {
        // Same matching and single delete as the synchronous version.
        var existingInstancePropertyOverride = (await _instancePropertyOverrideRepository.GetAllAsync()).FirstOrDefault(
            x => x.CategoryName == instancePropertyOverride.CategoryName
                 && x.PropertyName == instancePropertyOverride.PropertyName);

        if (existingInstancePropertyOverride != null)
        {
            await _instancePropertyOverrideRepository.DeleteAsync(existingInstancePropertyOverride);
        }
    }

    #region Bim360

    public void AddBimDocumentAttachments(int projectid, List<string[]> attachments)
    {
        // Each string array in attachments is passed through as given. This class does not read
        // their contents.
        _projectRepository.AddBimDocumentAttachments(projectid, attachments);
    }

    public void DetachBimDocument(int projectId, int instanceId, string urn)
    {
        _projectRepository.DetachBimDocument(projectId, instanceId, urn);
    }

    public List<string[]> LoadBimDocumentAttachments(int projectid, List<string> instances)
    {
        // Returns the attachment rows the repository finds for the listed instances of the
        // project.
        return _projectRepository.LoadBimDocumentAttachments(projectid, instances);
    }

    #endregion

    #region Project Config Settings

    /// <summary>
    /// Get a project config setting by ID
    /// </summary>
    /// <param name="settingId">The setting identifier.</param>
    /// <returns>The project config setting.</returns>
    public ProjectConfigSetting GetProjectConfigSettingById(int settingId)
    {
        // Passes through by setting id. Whether a missing id gives null depends on the repository.
        return _projectRepository.GetConfigSettingById(settingId);
    }

    /// <summary>
    /// Get a project config setting by ID
    /// </summary>
    /// <param name="settingId">The setting identifier.</param>
    /// <returns>The project config setting.</returns>
    public async Task<ProjectConfigSetting> GetProjectConfigSettingByIdAsync(int settingId)
    {
        var result = await _projectRepository.GetConfigSettingByIdAsync(settingId);
        return result;
    }

    /// <summary>
    /// Returns a list of project configuration settings, optional filtered by project and model ID and/or setting type.
    /// </summary>
    /// <param name="projectId">The project identifier (required).</param>
    /// <param name="modelId">The (optional) model identifier.</param>
    /// <param name="settingType">Type of the (optional) setting.</param>
    /// <returns>List of matching ProjectConfigSetting objects.</returns>
    public IEnumerable<ProjectConfigSetting> GetProjectConfigSettings(int projectId, int? modelId = null, string? settingType = null)
    {
        // Loads all of the project's settings and filters in memory. Types compare
        // case-insensitively, so "columnpersistence" matches "ColumnPersistence". When modelId is
        // given, settings with no ModelId are left out. The returned Where is lazy over the loaded
        // list.
        var settings = _projectRepository.GetConfigSettings(projectId).ToList();

        if (modelId.HasValue && settingType != null)
            return settings.Where(x => x.ModelId == modelId && x.SettingType.ToLowerInvariant() == settingType.ToLowerInvariant());
        else if (modelId.HasValue)
            return settings.Where(x => x.ModelId == modelId);
        else if (settingType != null)
            return settings.Where(x => x.SettingType.ToLowerInvariant() == settingType.ToLowerInvariant());
        else
            return settings;
    }

    public async Task<IEnumerable<ProjectConfigSetting>> GetProjectConfigSettingsAsync(int projectId,
        int? modelId = null, string? settingType = null)
    {
        // Same in-memory filtering as the synchronous version.
        var settings = (await _projectRepository.GetConfigSettingsAsync(projectId)).ToList();

        if (modelId.HasValue && settingType != null)
            return settings.Where(x => x.ModelId == modelId &&
                                       x.SettingType.ToLowerInvariant() == settingType.ToLowerInvariant());
        else if (modelId.HasValue)
            return settings.Where(x => x.ModelId == modelId);
        else if (settingType != null)
            return settings.Where(x => x.SettingType.ToLowerInvariant() == settingType.ToLowerInvariant());
        else
            return settings;
    }

    /// <summary>
    /// Gets a project config setting by type.
    /// </summary>
    /// <param name="projectId">The project identifier.</param>
    /// <param name="settingType">Type of the setting.</param>
    /// <returns>The config setting.</returns>
    public ProjectConfigSetting GetProjectConfigSettingByType(int projectId, string settingType)
    {
        // Used for project-level settings, where no model id is involved.
        return _projectRepository.GetConfigSettingByType(projectId, settingType);
    }

    /// <summary>
    /// Get a project config setting by type.
    /// </summary>
    /// <param name="projectId">The project identifier.</param>
    /// <param name="modelId">The model identifier.</param>
    /// <param name="settingType">Type of the setting.</param>
    /// <returns>The config setting.</returns>
    public ProjectConfigSetting GetProjectConfigSettingByType(int projectId, int modelId, string settingType)
    {
        // Used for model-level settings. CheckProjectSettingExists picks this overload when the
        // setting has a ModelId.
        return _projectRepository.GetConfigSettingByType(projectId, modelId, settingType);
    }

    public async Task<ProjectConfigSetting?> GetProjectConfigSettingByTypeAsync(
        int projectId, int modelId, string settingType)
    {
        var result = await _projectRepository.GetConfigSettingByTypeAsync(projectId, modelId, settingType);
        return result;
    }

    /// <summary>
    /// Creates a new project config setting.
    /// </summary>
    /// <param name="setting">The project config setting object.</param>
    /// <returns>The created configuration setting.</returns>
    public ProjectConfigSetting CreateProjectConfigSetting(ProjectConfigSetting setting)
    {
        // A setting is created only when no setting with the same project, type and model already
        // exists. The check and the insert are separate calls.
        if (!CheckProjectSettingExists(setting))
            return _projectRepository.CreateConfigSetting(setting);

        // The model part appears only when ModelId is set. For example: "ColumnPersistence setting
        // already exists for project ID '5' model ID '9', setting was not created."
        var message =
            $"{setting.SettingType} setting already exists for project ID '{setting.ProjectId}'" +
            $"{(setting.ModelId == null ? string.Empty : $" model ID '{setting.ModelId}'")}, setting was not created.";

        throw new ArgumentException(message);
    }

    public async Task<ProjectConfigSetting?> CreateProjectConfigSettingAsync(
        ProjectConfigSetting setting)
    {
        // Uses the synchronous existence check before the awaited insert. A duplicate throws the
        // same ArgumentException.
        if (!CheckProjectSettingExists(setting))
        {
            var result = await _projectRepository.CreateConfigSettingAsync(setting);
            return result;
        }

        var message =
            $"{setting.SettingType} setting already exists for project ID '{setting.ProjectId}'" +
            $"{(setting.ModelId == null ? string.Empty : $" model ID '{setting.ModelId}'")}, setting was not created.";

        throw new ArgumentException(message);
    }

    /// <summary>
    /// Update a project config setting
    /// </summary>
    /// <param name="setting">The configuration setting.</param>
    /// <returns>The updated configuration setting.</returns>
    public ProjectConfigSetting? UpdateProjectConfigSetting(ProjectConfigSetting setting)
    {
        // The repository returns null when no row matches. That case becomes a
        // KeyNotFoundException, so callers receive either a setting or an exception.
        var updatedSetting = _projectRepository.UpdateConfigSetting(setting);

        if (updatedSetting == null)
        {
            string message =
                $"{setting.SettingType} setting not found for project ID '{setting.ProjectId}'" +
                $"{(setting.ModelId == null ? string.Empty : $" model ID '{setting.ModelId}'")}.";
            throw new KeyNotFoundException(message);
        }

        return updatedSetting;
    }

    public async Task<ProjectConfigSetting?> UpdateProjectConfigSettingAsync(
        ProjectConfigSetting setting)
    {
        var updatedSetting = await _projectRepository.UpdateConfigSettingAsync(setting);

        // Same not-found rule as the synchronous update.
        if (updatedSetting == null)
        {
            string message =
                $"{setting.SettingType} setting not found for project ID '{setting.ProjectId}'" +
                $"{(setting.ModelId == null ? string.Empty : $" model ID '{setting.ModelId}'")}.";
            throw new KeyNotFoundException(message);
        }

        return updatedSetting;
    }

    /// <summary>
    /// Creates a project-level ColumnPersistence setting, with no ModelId, whose JSON sets
    /// ProcessPropertiesAsSingleList to true. Project id 0 is skipped.
    /// </summary>
    public void CreateDefaultProjectColumnPersistenceSetting(int projectId)
    {
        if (projectId == 0)
            return;

        // JsonSetting is stored here as a serialized string, while ProcessKnownSetting assigns an
        // object to the public setting type's JsonSetting.
        ProjectConfigSetting projectConfigSetting = new ProjectConfigSetting
        {
            ProjectId = projectId,
            SettingType = COLUMNPERSISTENCE,
            JsonSetting = JsonConvert.SerializeObject(new Domain.Entities.ColumnPersistence()
            {
                ProcessPropertiesAsSingleList = true
            })
        };
        // A duplicate makes CreateProjectConfigSetting throw, and the exception is only logged, so
        // calling this twice leaves one setting. Every other exception is also caught and logged,
        // so this method doesn't throw from the create call.
        try
        {
            CreateProjectConfigSetting(projectConfigSetting);
        }
        catch (Exception e)
        {
            Logger.LogWarning(e.Message);
        }
    }

    /// <summary>
    /// Checks if the project config setting type already exists, based on the project ID and setting type (and the model ID, if applicable).
    /// </summary>
    /// <param name="setting">The project config setting object.</param>
    /// <returns>True if the project setting type already exists, otherwise false.</returns>
    private bool CheckProjectSettingExists(ProjectConfigSetting setting)
    {
        // The setting's ModelId decides the lookup. Without one it matches project and type only;
        // with one it also matches the model.
        ProjectConfigSetting existing = null;

        if (!setting.ModelId.HasValue)
            existing = GetProjectConfigSettingByType(setting.ProjectId, setting.SettingType);
        else
            existing = GetProjectConfigSettingByType(setting.ProjectId, setting.ModelId.Value, setting.SettingType);

        return (existing != null);
    }

    /// <summary>
    /// Delete a project config setting
    /// </summary>
    /// <param name="settingId">The configuration setting identifier.</param>
    public void DeleteProjectConfigSetting(int settingId)
    {
        // Passes through by setting id. No existence check is made here.
        _projectRepository.DeleteConfigSetting(settingId);
    }

    public async Task DeleteProjectConfigSettingAsync(int settingId)
    {
        await _projectRepository.DeleteConfigSettingAsync(settingId);
    }

    /// <summary>
    /// Processes project config settings that are known (hard-coded), such as ColumnPersistence and MaximizeRowSize.
    /// These settings update the JsonSetting value with the appropriate object.
    /// </summary>
    /// <param name="modelVersion">The model version.</param>
    /// <param name="setting">The project config setting (to be used as a return value).</param>
    /// <param name="settingType">The setting type (caseless value).</param>
    /// <param name="jsonSetting">The deserialized JSON setting.</param>
    /// <param name="replaceSetting">Replace the setting if already exists?</param>
    /// <returns>List of any error messages associated with the processing of the setting.</returns>
    public List<string> ProcessKnownSetting(ModelVersion modelVersion, Public.Data.Projects.ProjectConfigSetting setting, string settingType, object jsonSetting, bool replaceSetting = false)
    {
        // Accepts only ColumnPersistence and MaximizeRowSize, matched case-insensitively, and
        // throws for any other type. The setting argument is filled in place, and the returned
        // list holds non-fatal column errors.
        var errors = new List<string>();

        // ToLower uses the current culture, and the result is compared with lowercase literals.
        switch (settingType.ToLower())
        {
            case "columnpersistence":
            {
                // Set before the property check, so the empty-list error below already names
                // ColumnPersistence.
                setting.SettingType = COLUMNPERSISTENCE;

                // Deserialize JSON as a List of FriendlyColumnPersistenceInfo
                var json = JsonConvert.SerializeObject(jsonSetting);
                List<FriendlyColumnPersistenceInfo> friendlyPropertyList =
                    JsonConvert.DeserializeObject<List<FriendlyColumnPersistenceInfo>>(json);

                // Must refer to at least one property
                if (friendlyPropertyList.Any())
                {
                    // Get actual AssembleProps properties (from the column catalog), but exclude any AssembleProps like quantity, length, etc.
                    IModelVersionColumnCatalog columnCatalog = _modelVersionService.ColumnCatalog(modelVersion);
                    // Only the model's own columns are kept. Columns also listed in
                    // AssembleMetadata are removed, and a null ColumnName is looked up as an empty
                    // string.
                    var availableProperties = columnCatalog.Metadata.Where(x => !columnCatalog.AssembleMetadata.ContainsKey(x.ColumnName ?? ""));

                    // All units are loaded, so each requested abbreviation can be resolved and
                    // checked against the property's dimension type.
                    var units = _unitService.FindAll().ToList();

                    // Need the column data types for the column information
                    var builtSetting = BuildColumnPersistenceSetting(availableProperties.ToList(), units, friendlyPropertyList);

                    // Get existing column persistence setting (if it exists) and merge the data with the new data
                    var columnPersistence = builtSetting.Item1;
                    // Unless replacing, the model-level setting already stored is merged in. New
                    // columns win, and stored columns for other names are kept after them.
                    if (!replaceSetting)
                    {
                        var existingSetting = GetProjectConfigSettingByType(modelVersion.ProjectId, modelVersion.ModelId,
                            COLUMNPERSISTENCE);
                        if (existingSetting != null)
                            columnPersistence = MergeColumnPersistence(builtSetting.Item1,
                                JsonConvert.DeserializeObject<Domain.Entities.ColumnPersistence>(existingSetting.JsonSetting));
                    }

                    // The built setting is stored even when some entries failed, so the valid
                    // columns are kept and the failures are reported through the returned list.
                    setting.JsonSetting = columnPersistence;

                    // Add any errors encountered while building the ColumnPersistence setting
                    if (builtSetting.Item2.Any())
                        errors = builtSetting.Item2;
                }
                else
                    throw new ArgumentException($"{setting.SettingType} requires property(s), no properties were found.");

                break;
            }

            case "maximizerowsize":
            {
                setting.SettingType = MAXIMIZEROWSIZE;
                // jsonSetting is ignored for this type. The setting always gets a MaximizeRowSize
                // created with true.
                setting.JsonSetting = new Domain.Entities.MaximizeRowSize(true);

                break;
            }

            default:
                throw new ArgumentException($"Setting type '{settingType}' is not recognized as a known setting.");
        }

        return errors;
    }

    /// <summary>
    /// Processes a known (hardcoded) project config setting, such as ColumnPersistence and MaximizeRowSize.
    /// </summary>
    /// <param name="modelVersion">The model version.</param>
    /// <param name="setting">The project config setting (to be used as a return value).</param>
    /// <param name="settingType">The setting type (caseless value).</param>
    /// <param name="jsonSetting">The deserialized JSON setting.</param>
    /// <param name="replaceSetting">Replace the setting, if already exists?</param>
    /// <returns>Returns a list of errors related to the ColumnPersistence setting, or an empty List if none found.</returns>
    public async Task<List<string>> ProcessKnownSettingAsync(ModelVersion modelVersion,
        Public.Data.Projects.ProjectConfigSetting setting, string settingType, object jsonSetting, bool replaceSetting = false)
    {
        // Same behaviour as ProcessKnownSetting. The catalog, units and existing setting are
        // loaded asynchronously.
        var errors = new List<string>();

        switch (settingType.ToLower())
        {
            case "columnpersistence":
            {
                setting.SettingType = COLUMNPERSISTENCE;

                // Deserialize JSON as a List of FriendlyColumnPersistenceInfo
                var json = JsonConvert.SerializeObject(jsonSetting);
                var friendlyPropertyList = JsonConvert.DeserializeObject<List<FriendlyColumnPersistenceInfo>>(json);

                // Must refer to at least one property
                if (friendlyPropertyList.Any())
                {
                    // Get actual AssembleProps properties (from the column catalog), but exclude any
                    // AssembleProps like quantity, length, etc.
                    IModelVersionColumnCatalog columnCatalog = await _modelVersionService.ColumnCatalogAsync(modelVersion);
                    var availableProperties =
                        columnCatalog.Metadata.Where(x => !columnCatalog.AssembleMetadata.ContainsKey(x.ColumnName ?? ""));

                    var units = (await _unitService.FindAllAsync()).ToList();

                    // Need the column data types for the column information
                    var builtSetting = BuildColumnPersistenceSetting(availableProperties.ToList(), units,
                        friendlyPropertyList);

                    // Get existing column persistence setting (if it exists) and merge the data with the new data
                    var columnPersistence = builtSetting.Item1;
                    // The existing setting is read at the model level, using the version's project
                    // and model ids.
                    if (!replaceSetting)
                    {
                        var existingSetting = await GetProjectConfigSettingByTypeAsync(modelVersion.ProjectId,
                            modelVersion.ModelId, COLUMNPERSISTENCE);
                        if (existingSetting != null)
                            columnPersistence = MergeColumnPersistence(builtSetting.Item1,
                                JsonConvert.DeserializeObject<Domain.Entities.ColumnPersistence>(existingSetting.JsonSetting));
                    }

                    setting.JsonSetting = columnPersistence;

                    // Add any errors encountered while building the ColumnPersistence setting
                    if (builtSetting.Item2.Any())
                        errors = builtSetting.Item2;
                }
                else
                    throw new ArgumentException(
                        $"{setting.SettingType} requires property(s), no properties were found.");

                break;
            }

            case "maximizerowsize":
            {
                setting.SettingType = MAXIMIZEROWSIZE;
                setting.JsonSetting = new Domain.Entities.MaximizeRowSize(true);

                break;
            }

            default:
                throw new ArgumentException($"Setting type '{settingType}' is not recognized as a known setting.");
        }

        return errors;
    }

    /// <summary>
    /// Builds the column persistence project config setting.
    /// </summary>
    /// <param name="availableProperties">List of available model properties.</param>
    /// <param name="units">List of available units.</param>
    /// <param name="friendlyInfos">List of Friendly Column Persistence Info queried from the client.</param>
    /// <returns>Tuple containing the built settings and an error list (if any).</returns>
    public Tuple<Domain.Entities.ColumnPersistence, List<string>> BuildColumnPersistenceSetting(
        List<PropertyMetadata> availableProperties, List<Unit> units,
        List<FriendlyColumnPersistenceInfo> friendlyInfos)
    {
        // Get internal property names from the display names
        var availablePropertiesHash = new Dictionary<string, PropertyMetadata>();
        // Builds a map from display name to property. A name's first occurrence is added, its
        // second removes it, a third adds it again, and so on. For example, two columns both shown
        // as "Width" leave no entry for "Width", so a request for it gets the no-property error.
        foreach (var property in availableProperties)
        {
            // Get duplicate display names, but then don't add any later ones
            if (!availablePropertiesHash.ContainsKey(property.Display))
                availablePropertiesHash.Add(property.Display, property);
            // Remove any duplicate first property that was added
            else
                availablePropertiesHash.Remove(property.Display);
        }

        var errors = new List<string>();
        var result = new Domain.Entities.ColumnPersistence();

        // Each requested entry becomes at most one column. Entries that fail are recorded as
        // errors and skipped, so the request is never rejected as a whole.
        foreach (var property in friendlyInfos)
        {
            var info = new Domain.Entities.ColumnPersistenceInfo();

            // Display names are matched exactly and case-sensitively.
            if (availablePropertiesHash.TryGetValue(property.DisplayName, out var assemblePropertyInfo))
            {
                // Quantities are only expected in the inbound ColumnPersistence value
                if (assemblePropertyInfo.IsQuantity &&
                    !(string.IsNullOrWhiteSpace(property.UnitAbbreviation) || property.IsExcluded))
                {
                    // Abbreviations are matched exactly. The first unit with that abbreviation is
                    // used.
                    Unit unit = units.FirstOrDefault(x => x.Abbreviation == property.UnitAbbreviation);

                    // Error if unit abbreviation is invalid
                    if (unit == null)
                    {
                        errors.Add(
                            $"Unit abbreviation '{property.UnitAbbreviation}' did not match any existing units for property '{property.DisplayName}'.");
                        continue;
                    }
                    // Unit must be within quantity type group
                    else if (unit.DimensionTypeId != assemblePropertyInfo.SourceUnit.DimensionType.Id)
                    {
                        errors.Add($"Unit must be within the same dimension type for property '{property.DisplayName}'.");
                        continue;
                    }
                    else
                        info.UnitId = unit.Id;
                }

                // The stored column uses the internal column name, not the display name the client
                // sent.
                info.ColumnName = assemblePropertyInfo.ColumnName;
                info.IsExcluded = property.IsExcluded;
            }
            else
            {
                // Error if no model property exists with the display name
                errors.Add($"No model property found with display name '{property.DisplayName}'.");
                continue;
            }

            // Valid entries are added in the order the client sent them.
            result.Columns.Add(info);
        }

        // Item1 holds the columns that were built, and Item2 holds one message per rejected entry.
        return new Tuple<Domain.Entities.ColumnPersistence, List<string>>(result, errors);
    }

    /// <summary>
    /// Combines the new column persistence setting with the existing column persistence setting (if exists).
    /// </summary>
    /// <param name="newColumns">The new build column persistence setting.</param>
    /// <param name="existingColumns">The existing column persistence setting.</param>
    /// <returns>The combined column persistence setting.</returns>
    private Domain.Entities.ColumnPersistence MergeColumnPersistence(Domain.Entities.ColumnPersistence newColumns,
        Domain.Entities.ColumnPersistence existingColumns)
    {
        // this stores the new columns
        var columnLookup = newColumns.Columns.ToDictionary(x => x.ColumnName);

        // Adds stored columns whose name isn't among the new ones, after the new ones. For
        // example, new [A, B] and stored [B, C] give [A, B (new), C]. The new setting object is
        // changed and returned.
        foreach (var oldColumn in existingColumns.Columns)
        {
            if (!columnLookup.TryGetValue(oldColumn.ColumnName, out _))
            {
                newColumns.Columns.Add(oldColumn);
            }
        }

        return newColumns;
    }
    #endregion
}
