namespace Assemble.Data.Interfaces
{
	using System.Collections.Generic;
	using System.Threading;
	using System.Threading.Tasks;
	using Assemble.Data.Readers;
	using Assemble.Domain;
	using Assemble.Domain.BusinessObjects;
	using Assemble.Domain.Entities;
	using Assemble.Domain.Entities.Schema;
	using Assemble.Domain.Entities.Takeoff;
	using Assemble.Domain.Interfaces;
	using MicroOrm.Dapper.Repositories;

	/// <summary>
	/// Interface for <see cref="MutableTakeoffPropertyRepository"/>.
	/// </summary>
	public interface IMutableTakeoffPropertyRepository : IDapperRepository<MutableTakeoffProperty>
	{
		/// <summary>
		/// Gets all available filters (view, clash, etc.) for the given <paramref name="projectId"/>.
		/// </summary>
		/// <param name="projectId">The ID of the <see cref="Assemble.Domain.Entities.Project"/> whose filters should be retrieved.</param>
		/// <returns>An <see cref="AvailableProjectFilters"/> object representing all of the available filters for the project.</returns>
		AvailableProjectFilters GetProjectFilters(int projectId);

		/// <summary>
		/// Asynchronously retrieves the <see cref="AvailableProjectFilters"/> on the given <paramref name="projectId"/>.
		/// </summary>
		/// <param name="projectId">The ID of the <see cref="Assemble.Domain.Entities.Project"/> whose filters should be retrieved.</param>
		/// <returns>A <see cref="Task{TResult}"/> whose result is the filters on the project.</returns>
		Task<AvailableProjectFilters> GetProjectFiltersAsync(int projectId);

		/// <summary>
		/// Gets a cache indicator from the database that can be used to determine if the project's low-cardinality property cache needs to be refreshed.
		/// </summary>
		/// <param name="projectId">ID of the <see cref="Project"/> that manages the <see cref="Model"/> who needs to be checked.</param>
		/// <returns>A string indicator that will change any time data in the cache (for the provided project) is updated.</returns>
		string GetGlobalPropertiesCacheIndicator(int projectId);

		/// <summary>
		/// Works like GetGlobalPropertiesCacheIndicator but for the project's cached values, so
		/// callers can tell when the value cache is stale.
		/// </summary>
		string GetGlobalValuesCacheIndicator(int projectId);

		/// <summary>
		/// Get the filters for a set of model versions.
		/// </summary>
		/// <param name="modelVersionIds">IDs of the model versions for which filters should be retrieved.</param>
		/// <returns>Available filters for the input versions.</returns>
		AvailableVersionFilters GetVersionFilters(IEnumerable<int> modelVersionIds);

		/// <summary>
		/// Asynchronously get the filters for a set of model versions.
		/// </summary>
		/// <param name="modelVersionIds">IDs of the model versions for which filters should be retrieved.</param>
		/// <returns>A <see cref="Task{TResult}"/> whose result is the requested filters.</returns>
		Task<AvailableVersionFilters> GetVersionFiltersAsync(IEnumerable<int> modelVersionIds);

		/// <summary>
		/// Method <cref see="GetProjectValues"/> will take a project id and return the values group
		/// </summary>
		/// <param name="projectId">Project's id used to get the values group</param>
		/// <returns>project values group</returns>
		ProjectValuesGroup GetProjectValues(int projectId);

		/// <summary>
		/// Gets the VersionValuesGroup for the specified model versions.
		/// </summary>
		/// <param name="modelVersionIds">The model version ids.</param>
		/// <param name="propertyIds">Id of the property.</param>
		/// <returns>VersionValuesGroup object.</returns>
		VersionValuesGroup GetVersionValuesGroup(IEnumerable<int> modelVersionIds, IEnumerable<string> propertyIds);

		/// <summary>
		/// Asynchronously gets the VersionValuesGroup for the specified model versions.
		/// </summary>
		/// <param name="modelVersionIds">The model version ids.</param>
		/// <param name="propertyIds">Id of the property.</param>
		/// <returns>A <see cref="Task{TResult}"/> whose result is the <see cref="VersionValuesGroup"/> object.</returns>
		Task<VersionValuesGroup> GetVersionValuesGroupAsync(
			IEnumerable<int> modelVersionIds,
			IEnumerable<string> propertyIds);

		/// <summary>
		/// Gets all Takeoff properties in the provided set of queries.
		/// </summary>
		/// <param name="queries">A dictionary of <see cref="ModelVersion"/> objects as keys and corresponding <see cref="EditQuery"/> objects as values.</param>
		/// <param name="federatedColumnCatalog">A catalog for accessing column information for a set of queries.</param>
		/// <returns>An enumerable of <see cref="ExpandedMutableProperty"/> objects corresponding to the input queries.</returns>
		IEnumerable<ExpandedMutableProperty> GetMutableProperties(
			Dictionary<ModelVersion, EditQuery> queries,
			FederatedColumnCatalog federatedColumnCatalog);

		/// <summary>
		/// Gets all Takeoff properties in the provided set of queries.
		/// </summary>
		/// <param name="queries">A dictionary of <see cref="ModelVersion"/> objects as keys and corresponding <see cref="EditQuery"/> objects as values.</param>
		/// <param name="federatedColumnCatalog">A catalog for accessing column information for a set of queries.</param>
		/// <param name="cancellation">A <see cref="CancellationToken"/> that can be used to cancel the delivery of mutable properties.</param>
		/// <returns>An enumerable of <see cref="ExpandedMutableProperty"/> objects corresponding to the input queries.</returns>
		Task<IEnumerable<ExpandedMutableProperty>> GetMutablePropertiesAsync(
			Dictionary<ModelVersion, EditQuery> queries,
			FederatedColumnCatalog federatedColumnCatalog,
			CancellationToken cancellation = default);

		/// <summary>
		/// Performs a SQL query and returns a list of RowPropertyInfo objects generated from the result.
		/// </summary>
		/// <param name="sql"> sql statement to execute</param>
		/// <returns>List of RowPropertyInfo objects generated from a db statement.</returns>
		List<RowPropertyInfo> GetRowPropertyInfos(string sql);

		/// <summary>
		/// Gets the revit updateable properties.
		/// </summary>
		/// <param name="modelVersion">Model version.</param>
		/// <param name="syncQuery">Query sync.</param>
		/// <returns>
		/// Expanded Mutable Properties.
		/// </returns>
		List<ExpandedMutableProperty> GetRevitUpdateableProperties(
			ModelVersion modelVersion,
			SyncQuery syncQuery);

		/// <summary>
		/// Runs the given SQL and maps the rows to CategoryInfo; the expanded flag chooses the
		/// fuller shape of each result.
		/// </summary>
		List<CategoryInfo> HydrateCategoryInfos(string sql, bool expanded = false);

		/// <summary>
		/// Performs a SQL query and returns a list of RowIdInfo objects generated from the result.
		/// </summary>
		/// <param name="sql">Sql statement to execute.</param>
		/// <returns>List of RowIdInfo objects generated from a db statement.</returns>
		List<RowIdInfo> HydrateRowIdInfos(string sql);

		/// <summary>
		/// Builds the property updates for one version from the sync query, using the column
		/// catalog to resolve column names.
		/// </summary>
		IEnumerable<PropertyUpdateBean> GetPropertyUpdates(
			ModelVersion modelVersion,
			SyncQuery syncQuery,
			IModelVersionColumnCatalog columnCatalog);

		/// <summary>
		/// Gets the property update beans.
		/// </summary>
		/// <param name="columnCatalog">Catalog of columns for this model version.</param>
		/// <param name="enumerationMapper">Enumeration mapper for converting between external and internal values.</param>
		/// <param name="syncQuery">The sync query.</param>
		/// <returns>
		/// List of Property Update Beans.
		/// </returns>
		List<PropertyUpdateBean> GetPropertyUpdateBeans(
			IModelVersionColumnCatalog columnCatalog,
			IEnumerationMapper enumerationMapper,
			SyncQuery syncQuery);

		/// <summary>
		/// Gets the category information for a sync query.
		/// </summary>
		/// <param name="modelVersion">Model version.</param>
		/// <param name="syncQuery">Query sync.</param>
		IEnumerable<CategoryInfo> CategoriesInfo(
			ModelVersion modelVersion,
			SyncQuery syncQuery);

		/// <summary>
		/// Returns the priority types.
		/// </summary>
		/// <param name="projectId">Project id.</param>
		/// <returns>Priority quantities.</returns>
		List<string> GetPriorityQuantities(int projectId);

		/// <summary>
		/// Get update information for a mutable properties query.
		/// </summary>
		/// <param name="sourceIds">A lookup that matches keys and row IDs in the data set.</param>
		/// <param name="modelVersion">The model version to be updated.</param>
		/// <param name="modelColumns">The set of mutable data properties in the query, as their database value names.</param>
		/// <param name="dataColumnNames">The names of non-mutable mutable categories/parameters.</param>
		/// <returns>Lookups containing properties and categories that need to be updated and their new values.</returns>
		ModelVersionImportInfo GetImportableInfo(
			IEnumerable<MergedKey> sourceIds,
			ModelVersion modelVersion,
			IEnumerable<string> modelColumns,
			IEnumerable<string> dataColumnNames);

		/// <summary>
		/// Deletes the contents of the `ChangeDepot_Tickets` and `ChangeDepot_TicketBranches` tables that correspond to the provided tickets.
		/// </summary>
		/// <param name="tickets">The ticket IDs that should be deleted from `ChangeDepot_Tickets` and `ChangeDepot_TicketBranches`. If no tickets are passed, the tables are purged.</param>
		void ApplyDepotedChanges(params string[] tickets);
		/// <inheritdoc cref="ApplyDepotedChanges"/>
		Task ApplyDepotedChangesAsync(params string[] tickets);


		/// <summary>
		/// Get update information for a mutable properties query, including rule properties.
		/// </summary>
		/// <param name="sourceIds">A lookup that matches keys and row IDs in the data set.</param>
		/// <param name="modelVersion">The model version to be updated.</param>
		/// <param name="modelColumns">The set of mutable data properties in the query, as their database value names.</param>
		/// <param name="assembleColumns">Assemble column names for getting data property names</param>
		/// <param name="dataColumnNames">The names of non-mutable mutable categories/parameters.</param>
		/// <returns>Lookups containing properties and categories that need to be updated and their new values.</returns>
		ModelVersionImportInfo GetImportableInfo(
			IEnumerable<MergedKey> sourceIds,
			ModelVersion modelVersion,
			IEnumerable<string> modelColumns,
			IEnumerable<string> assembleColumns,
			IEnumerable<string> dataColumnNames);

		/// <summary>
		/// Asynchronously get update information for a mutable properties query.
		/// </summary>
		/// <param name="sourceIds">A lookup that matches keys and row IDs in the data set.</param>
		/// <param name="modelVersion">The model version to be updated.</param>
		/// <param name="modelColumns">The set of mutable data properties in the query, as their database value names.</param>
		/// <param name="assembleColumns">Assemble column names for getting data property names</param>
		/// <param name="dataColumnNames">The names of non-mutable mutable categories/parameters.</param>
		/// <returns>A <see cref="Task{TResult}"/> whose result is the requested <see cref="ModelVersionImportInfo">import information</see>.</returns>
		Task<ModelVersionImportInfo> GetImportableInfoAsync(
			IEnumerable<MergedKey> sourceIds,
			ModelVersion modelVersion,
			IEnumerable<string> modelColumns,
			IEnumerable<string> assembleColumns,
			IEnumerable<string> dataColumnNames);

		/// <summary>
		/// Gets a dictionary of element values for update.
		/// </summary>
		/// <param name="modelVersionId">Model version id.</param>
		/// <returns>Dictionary containing name of the element to update and the list of values as value.</returns>
		IDictionary<string, IList<string>> GetElementValueDictionary(int modelVersionId);
		/// <summary>
		/// Asynchronously gets a dictionary of element values for update.
		/// </summary>
		/// <param name="modelVersionId">Model version id.</param>
		/// <returns>A <see cref="Task{TResult}"/> whose result containing name of the element to update and the list of values as value.</returns>
		Task<IDictionary<string, IList<string>>> GetElementValueDictionaryAsync(int modelVersionId);

		/// <summary>
		/// Gets the column name list, mapping between model version columns and query columns through data columns.
		/// </summary>
		/// <param name="query">The query object.</param>
		/// <param name="modelVersion">Model version.</param>
		/// <returns>column information</returns>
		IEnumerable<ModelVersionImportColumnInfo> GetColumnInfos(Query query, ModelVersion modelVersion);
		/// <summary>
		/// Returns null when the project has no model version to report.
		/// </summary>
		int? GetLatestModelVersionId(int projectId);
	}
}
