/*
 * Declares the contract for reading and changing MutableTakeoffProperty data on top of
 * IDataService. Inputs come as a project id, lists of model-version ids, a single EditQuery with
 * its ModelVersion, or a dictionary from ModelVersion to EditQuery paired with a
 * FederatedColumnCatalog to cover several versions at once. Several reads have a Task-returning
 * twin with matching parameters. The SyncQuery-based members return sequences of properties,
 * category info or update beans for one model version.
 */
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Data.Readers;
using MicroOrm.Dapper.Repositories;

namespace FenleNo.Interfaces;

public interface IMutableTakeoffPropertyService : IDataService<MutableTakeoffProperty>
{

    AvailableProjectFilters GetProjectFilters(int projectId);

    Task<AvailableProjectFilters> GetProjectFiltersAsync(int projectId);

    AvailableVersionFilters GetVersionFilters(IEnumerable<int> modelVersionIds);

    Task<AvailableVersionFilters> GetVersionFiltersAsync(IEnumerable<int> modelVersionIds);

    /// <summary>
    /// Only the multi-version form is declared here, taking a ModelVersion-to-EditQuery map and a
    /// catalog, and it has no async twin.
    /// </summary>
    IEnumerable<ExpandedMutableProperty> GetContainedExpandedMutableProperties(
        Dictionary<ModelVersion, EditQuery> queries, FederatedColumnCatalog federatedColumnCatalog);

    TakeoffEdit GetMutableProperties(EditQuery query, ModelVersion modelVersion);

    TakeoffEdit GetMutableProperties(Dictionary<ModelVersion, EditQuery> queries, FederatedColumnCatalog columnCatalog);

    /// <summary>
    /// Only the async form takes a CancellationToken, and it defaults to none.
    /// </summary>
    Task<TakeoffEdit> GetMutablePropertiesAsync(Dictionary<ModelVersion, EditQuery> queries, FederatedColumnCatalog columnCatalog,CancellationToken cancellation = default);

    /// <summary>
    /// updatesDictionary maps string keys to string values, and the outcome comes back as an
    /// ITakeoff.
    /// </summary>
    ITakeoff UpdateMutablePropertyValues(EditQuery query, ModelVersion modelVersion,
        Dictionary<string, string> updatesDictionary);

    ITakeoff UpdateMutablePropertyValues(Dictionary<ModelVersion, EditQuery> queries,
        FederatedColumnCatalog columnCatalog, Dictionary<string, string> updatesDictionary);
    
    /// <summary>
    /// Unlike the async read above, this takes no CancellationToken.
    /// </summary>
    Task<ITakeoff> UpdateMutablePropertyValuesAsync(Dictionary<ModelVersion, EditQuery> queries,
        FederatedColumnCatalog columnCatalog, Dictionary<string, string> updatesDictionary);
    
    IEnumerable<MutableTakeoffProperty> RevitUpdateableProperties(ModelVersion modelVersion, SyncQuery syncQuery);

    IEnumerable<CategoryInfo> CategoriesInfo(ModelVersion modelVersion, SyncQuery syncQuery);

    IEnumerable<PropertyUpdateBean> GetPropertyUpdates(ModelVersion modelVersion, SyncQuery syncQuery);

    ProjectValuesGroup GetProjectValues(int projectId);

    Task<ProjectValuesGroup> GetProjectValuesAsync(int projectId);

    VersionValuesGroup GetVersionValuesGroup(IEnumerable<int> modelVersionIds, IEnumerable<string> propertyIds);
    
    Task<VersionValuesGroup> GetVersionValuesGroupAsync(IEnumerable<int> modelVersionIds, IEnumerable<string> propertyIds);

    /// <summary>
    /// Verifies if the federated mutable properties used in a view are still present inside the project.
    /// If not, then those properties will be deleted from the view metadata.
    /// </summary>
    /// <param name="view">Federated view</param>
    ImportWarnings VerifyViewProperties(FederatedView view);
    
    Task<ImportWarnings> VerifyViewPropertiesAsync(FederatedView view);
}
