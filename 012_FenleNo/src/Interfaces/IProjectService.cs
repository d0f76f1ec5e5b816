/*
 * Declares the project service contract: project queries filtered by activity and user access,
 * client and project configuration settings, color maps and instance overrides, models, views and
 * shared views, memberships, unit updates and BIM document attachments. It extends
 * IDataService<Project> and pairs most operations with a Task-returning twin that takes the same
 * arguments, sometimes with an added CancellationToken. Most lookups take an int id, while shared
 * views are found by a Guid token. Configuration settings appear in two forms: the domain entity
 * aliased below and the public-data type written out in full.
 */
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Integration;
using Assemble.Public.Data;
using Assemble.Public.Data.Projects;
using Assemble.Domain.Persistence;
using Assemble.Domain.BusinessObjects.ProjectAssembleProperties;
using FenleNo.Core;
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

namespace FenleNo.Interfaces;

public interface IProjectService : IDataService<Project>
{
    IEnumerable<Project> FindAllActive();
    IEnumerable<Project> FindAllArchived();
    /// <summary>
    /// Overloads take the user either as an int id or as a User object.
    /// </summary>
    IEnumerable<Project> FindAllActiveAuthenticatedProjects(int userId);
    IEnumerable<Project> FindAllActiveAuthenticatedProjects(User user);
    IEnumerable<Project> FindAllArchivedAuthenticatedProjects(User user);
    void UpdateDimensionUnitType(int projectId, DimensionUnitTypes type);
    List<ConfigurationSetting> GetClientConfigurationSettings();
    Task<List<ConfigurationSetting>> GetClientConfigurationSettingsAsync();
    Dictionary<string, IntegrationClient[]> GetEnabledIntegrationClients();
    Task<Dictionary<string, IntegrationClient[]>> GetEnabledIntegrationClientsAsync();
    /// <summary>
    /// When fallback is omitted the caller passes null, and the boolean variant below falls back to
    /// false.
    /// </summary>
    string GetConfigurationSettingValueOrDefault(string key, string fallback = null);
    bool GetConfigurationSettingBooleanValueOrDefault(string key, bool fallback = false);
    bool IsProjectApprovalWorkflowEnabled();
    Task<bool> IsProjectApprovalWorkflowEnabledAsync();
    IEnumerable<IToggle> GetEffectiveToggles(int userId);

    /// <summary>
    /// The nullable active flag gives callers three choices: true, false or null.
    /// </summary>
    IEnumerable<Project> GetAuthenticatedProjects(User user, bool? active);
    Task<IEnumerable<Project>> GetAuthenticatedProjectsAsync(User user, bool? active);

    bool GetLicenseInfo();
    Project GetById(int id);
    Task<Project> GetByIdAsync(int id);
    /// <summary>
    /// Differs from the overload above only by accepting a CancellationToken.
    /// </summary>
    Task<Project> GetByIdAsync(int id, CancellationToken cancellation);
    ColorMap GetColorMap(int id, string propertyName);
    Task<ColorMap> GetColorMapAsync(int id, string propertyName);
    void DeleteColorMap(int id, string propertyName);
    Task DeleteColorMapAsync(int id, string propertyName);
    /// <summary>
    /// The assembly code project id is nullable, and the RuleSet is passed alongside the model
    /// version ids and property name.
    /// </summary>
    List<PropertyValueColor> GetPropertyColors(int projectId, IEnumerable<int> modelVersionIds, int? assemblyCodeProjectId, string propertyName, RuleSet rules);
    Task<List<PropertyValueColor>> GetPropertyColorsAsync(int projectId, IEnumerable<int> modelVersionIds, int? assemblyCodeProjectId, string propertyName, RuleSet rules);
    ProjectColorMap GetProjectColorMap(int projectId, string propertyName);
    Task<ProjectColorMap> GetProjectColorMapAsync(int projectId, string propertyName);
    ColorMap UpdateColorMap(int id, ColorMap colorMap);
    Task<ColorMap> UpdateColorMapAsync(int id, ColorMap colorMap);
    bool HasInstanceColors(int projectId);
    Task<bool> HasInstanceColorsAsync(int projectId);
    void SetInstancePropertyOverride(InstancePropertyOverride instancePropertyOverride);
    Task SetInstancePropertyOverrideAsync(InstancePropertyOverride instancePropertyOverride);
    void RemoveInstancePropertyOverride(InstancePropertyOverride instancePropertyOverride);
    Task RemoveInstancePropertyOverrideAsync(InstancePropertyOverride instancePropertyOverride);
    ProjectConfigSetting GetProjectConfigSettingById(int settingId);
    Task<ProjectConfigSetting> GetProjectConfigSettingByIdAsync(int settingId);
    /// <summary>
    /// modelId and settingType default to null, so a call with only projectId passes null for both.
    /// </summary>
    IEnumerable<ProjectConfigSetting> GetProjectConfigSettings(int projectId, int? modelId = null,
        string settingType = null);
    Task<IEnumerable<ProjectConfigSetting>> GetProjectConfigSettingsAsync(int projectId, int? modelId = null,
        string settingType = null);
    ProjectConfigSetting GetProjectConfigSettingByType(int projectId, string settingType);
    /// <summary>
    /// Overload of the method above that also takes a model id.
    /// </summary>
    ProjectConfigSetting GetProjectConfigSettingByType(int projectId, int modelId, string settingType);
    ProjectConfigSetting CreateProjectConfigSetting(ProjectConfigSetting setting);
    Task<ProjectConfigSetting> CreateProjectConfigSettingAsync(ProjectConfigSetting setting);
    ProjectConfigSetting UpdateProjectConfigSetting(ProjectConfigSetting setting);
    Task<ProjectConfigSetting> UpdateProjectConfigSettingAsync(ProjectConfigSetting setting);
    void DeleteProjectConfigSetting(int settingId);
    Task DeleteProjectConfigSettingAsync(int settingId);

    /// <summary>
    /// Takes the public-data ProjectConfigSetting rather than the domain one, an untyped
    /// jsonSetting object, and a replaceSetting flag that defaults to false. It returns a list of
    /// strings.
    /// </summary>
    List<string> ProcessKnownSetting(ModelVersion modelVersion, Assemble.Public.Data.Projects.ProjectConfigSetting setting,
        string settingType, object jsonSetting, bool replaceSetting = false);
    Task<List<string>> ProcessKnownSettingAsync(ModelVersion modelVersion, Assemble.Public.Data.Projects.ProjectConfigSetting setting,
        string settingType, object jsonSetting, bool replaceSetting = false);
    /// <summary>
    /// Builds from available property metadata, units and friendly column infos, and returns a
    /// tuple pairing the ColumnPersistence with a list of strings.
    /// </summary>
    Tuple<ColumnPersistence, List<string>> BuildColumnPersistenceSetting(List<PropertyMetadata>
        availableProperties, List<Unit> units, List<FriendlyColumnPersistenceInfo> friendlyInfos);

    // Model APIs
    IEnumerable<Model> GetModels(int id);
    /// <summary>
    /// Unlike GetViewsAsync and most async members here, this takes an optional CancellationToken.
    /// </summary>
    Task<IEnumerable<Model>> GetModelsAsync(int id, CancellationToken cancellationToken = default);

    // View APIs
    IEnumerable<TakeoffView> GetViews(int id);
    Task<IEnumerable<TakeoffView>> GetViewsAsync(int id);
    FederatedView GetFederatedView(int viewId);
    Task<FederatedView> GetFederatedViewAsync(int viewId);
    /// <summary>
    /// Shared views are looked up by a Guid token, not an int id.
    /// </summary>
    SharedView GetSharedView(Guid token);
    Task<SharedView> GetSharedViewAsync(Guid token);
    IEnumerable<FederatedView> GetFederatedViews(int projectId);
    Task<IEnumerable<FederatedView>> GetFederatedViewsAsync(int projectId);
    IEnumerable<FederatedView> GetShareableViews(int projectId);
    Task<IEnumerable<FederatedView>> GetShareableViewsAsync(int projectId);
    /// <summary>
    /// clientId defaults to null, and the result is a sequence of SharedView for the given view
    /// ids.
    /// </summary>
    IEnumerable<SharedView> CreateSharedViews(User user, int projectId, IEnumerable<int> viewIds, string clientId = null);
    Task<IEnumerable<SharedView>> CreateSharedViewsAsync(User user, int projectId, IEnumerable<int> viewIds, string clientId = null);

    // Permission APIs
    IEnumerable<UserRole> GetMembers(int id);
    Task<IEnumerable<UserRole>> GetMembersAsync(int id);
    UserRole GetMember(int id, int userId);
    Task<UserRole> GetMemberAsync(int id, int userId);
    /// <summary>
    /// Takes a project id, user id and role id and returns the resulting UserRole, while
    /// DeleteMembership below reports its outcome as a bool.
    /// </summary>
    UserRole UpdateMembership(int id, int userId, int roleId);
    Task<UserRole> UpdateMembershipAsync(int id, int userId, int roleId);
    bool DeleteMembership(int id, int userId);
    Task<bool> DeleteMembershipAsync(int id, int userId);
    /// <summary>
    /// Unlike UpdateDimensionUnitType, which returns nothing, this returns a Project.
    /// </summary>
    Project UpdateUnitTypeDapper(int projectId, DimensionUnitTypes type);
    Task<Project> UpdateUnitTypeDapperAsync(int projectId, DimensionUnitTypes type);
    bool UpdateProjectDapper(Project project);
    Task<bool> UpdateProjectDapperAsync(Project project);
    IEnumerable<Category> FindRevitIdMappedCodes(int id);
    ProjectReference GetProjectReference(int projectId, string type);
    Task<ProjectReference> GetProjectReferenceAsync(int projectId, string type);
    IEnumerable<Category> FindRevitIdMappedDataTreeCodes(int id);
    Task<IEnumerable<Category>> FindRevitIdMappedDataTreeCodesAsync(int id);
    /// <summary>
    /// Overloads accept one FederatedView or a sequence, each with the same toReferenceUnits flag.
    /// </summary>
    void UpdateVisibilityRulesUnits(FederatedView view, bool toReferenceUnits);
    Task UpdateVisibilityRulesUnitsAsync(FederatedView view, bool toReferenceUnits);
    void UpdateVisibilityRulesUnits(IEnumerable<FederatedView> views, bool toReferenceUnits);
    Task UpdateVisibilityRulesUnitsAsync(IEnumerable<FederatedView> views, bool toReferenceUnits);
    /// <summary>
    /// Returns an int-to-int dictionary for the given project.
    /// </summary>
    IDictionary<int, int> GetTakeoffViewToFederatedViewMapping(int projectId);
    IEnumerable<SharedViewsProject> GetShareableViewsProjects(User user);
    IEnumerable<SqlColumnInformation> GetProjectAssembleProperties(int projectId);
    IEnumerable<ProjectAssemblePropertyLookupValues> GetPropertiesWithLookupValues(int projectId);
    /// <summary>
    /// Only this form of the lookup takes a CancellationToken, and here it is required, not
    /// optional.
    /// </summary>
    Task<IEnumerable<ProjectAssemblePropertyLookupValues>> GetPropertiesWithLookupValuesAsync(int projectId, CancellationToken cancellation);
    AuditEvent GetLastApprovedAuditEvent(int projectId);
    Task<AuditEvent> GetLastApprovedAuditEventAsync(int projectId);
    /// <summary>
    /// Attachments travel as lists of string arrays, and LoadBimDocumentAttachments narrows the
    /// load by a list of instance strings.
    /// </summary>
    void AddBimDocumentAttachments(int projectid, List<string[]> attachments);
    void DetachBimDocument(int projectId, int instanceId, string urn);
    List<string[]> LoadBimDocumentAttachments(int projectid, List<string> instances);
}
