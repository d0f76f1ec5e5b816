namespace Assemble.Data.Interfaces
{
	using System.Collections.Generic;
	using System.Threading;
	using System.Threading.Tasks;
	using Assemble.Domain.Entities;
	using MicroOrm.Dapper.Repositories;

	/// <summary>
	/// Interface for <see cref="ProjectRepository"/>.
	/// </summary>
	public interface IProjectRepository : IDapperRepository<Project>
	{
		/// <summary>
		/// Returns a list of authenticated projects that only basic properties are set on them (SId and Name).
		/// </summary>
		/// <param name="active">Indicator that controls whether this method returns projects that are active, inactive, or a combination of the two. A 'null' value represents returning all projects (active and inactive).</param>
		/// <returns>A list of IDs and names of authenticated projects.</returns>
		IEnumerable<Project> GetAuthenticatedProjects(bool? active = null);

		/// <summary>
		/// Asynchronously returns a list of authenticated projects that only basic properties are set on them (SId and Name).
		/// </summary>
		/// <param name="active">Indicator that controls whether this method returns projects that are active, inactive, or a combination of the two. A 'null' value represents returning all projects (active and inactive).</param>
		/// <returns>A <see cref="Task{TResult}"/> whose result is the list of IDs and names of authenticated projects.</returns>
		Task<IEnumerable<Project>> GetAuthenticatedProjectsAsync(bool? active = null);

		/// <summary>
		/// Returns a list of projects the given user is authenticated for, with only basic properties set on them (SId and Name).
		/// </summary>
		/// <param name="userId">The identifier of the user.</param>
		/// <param name="active">Indicator that controls whether this method returns projects that are active, inactive, or a combination of the two. A 'null' value represents returning all projects (active and inactive).</param>
		/// <returns>A list of IDs and names of authenticated projects.</returns>
		IEnumerable<Project> GetAuthenticatedProjects(int userId, bool? active = null);

		/// <summary>
		/// Asynchronously returns a list of projects the given user is authenticated for, with only basic properties set on them (SId and Name).
		/// </summary>
		/// <param name="userId">The identifier of the user.</param>
		/// <param name="active">Indicator that controls whether this method returns projects that are active, inactive, or a combination of the two. A 'null' value represents returning all projects (active and inactive).</param>
		/// <returns>A <see cref="Task{TResult}"/> whose result is the list of IDs and names of authenticated projects.</returns>
		Task<IEnumerable<Project>> GetAuthenticatedProjectsAsync(int userId, bool? active = null);

		/// <summary>
		/// Get a single project without checking authentication.
		/// </summary>
		/// <param name="id">The identifier of the project to retrieve.</param>
		/// <returns>The updated project data entity.</returns>
		Project GetById<TId>(TId id);

		/// <summary>
		/// Asynchronously get a single project without checking authentication.
		/// </summary>
		/// <param name="id">The identifier of the project to retrieve.</param>
		/// <param name="cancellationToken">A <see cref="CancellationToken"/> that can be used to cancel the retrieval operation.</param>
		/// <returns>A <see cref="Task{TResult}"/> whose result is the requested project data entity.</returns>
		Task<Project> GetByIdAsync<TId>(TId id, CancellationToken cancellationToken = default);

		/// <summary>
		/// Project to inset or update if already exists.
		/// </summary>
		/// <param name="project">Project data entity.</param>
		/// <returns>True if insert is successfull.</returns>
		bool InsertOrUpdate(Project project);

		/// <summary>
		/// Get basic project for initialization.
		/// </summary>
		/// <param name="id">Project identificator.</param>
		/// <param name="cancellationToken">A <see cref="CancellationToken"/> that can be used to cancel the retrieval operation.</param>
		/// <returns>Basic project entity.</returns>
		Task<Project> GetBasicByIdAsync<TId>(TId id, CancellationToken cancellationToken = default);

		/// <summary>
		/// Get the color map associated with a project.
		/// </summary>
		/// <param name="id">The identifier of the project to retrieve.</param>
		/// <param name="propertyName">Name of the property to lookup in the project's color map.</param>
		/// <returns>A ColorMap for a given project.</returns>
		Assemble.Public.Data.Projects.ColorMap GetColorMap<TId>(TId id, string propertyName);

		/// <summary>
		/// Asynchronously get the color map associated with a project.
		/// </summary>
		/// <param name="id">The identifier of the project to retrieve.</param>
		/// <param name="propertyName">Name of the property to lookup in the project's color map.</param>
		/// <returns>A <see cref="Task{TResult}"/> whose result contains the requested <see cref="ColorMap"/>.</returns>
		Task<Assemble.Public.Data.Projects.ColorMap> GetColorMapAsync<TId>(TId id, string propertyName);

		/// <summary>
		/// Delete a color map from a project, clearing it for future use.
		/// </summary>
		/// <param name="id">Project identifier.</param>
		/// <param name="propertyName">Name used to store a particular color map.</param>
		void DeleteColorMap<TId>(TId id, string propertyName);

		/// <summary>
		/// Asynchronously delete a color map from a project, clearing it for future use.
		/// </summary>
		/// <param name="id">Project identifier.</param>
		/// <param name="propertyName">Name used to store a particular color map.</param>
		/// <returns>An awaitable <see cref="Task"/>.</returns>
		Task DeleteColorMapAsync<TId>(TId id, string propertyName);

		/// <summary>
		/// Saves a color map to the project_table.
		/// </summary>
		/// <param name="id">The identifier for a project.</param>
		/// <param name="colorMap">The color map to save.</param>
		/// <returns>ColorMap which was saved.</returns>
		Assemble.Public.Data.Projects.ColorMap UpdateProjectColors(int id, Assemble.Public.Data.Projects.ColorMap colorMap);

		/// <summary>
		/// Asynchronously saves a color map to the project_table.
		/// </summary>
		/// <param name="id">The identifier for a project.</param>
		/// <param name="colorMap">The color map to save.</param>
		/// <returns>A <see cref="Task{TResult}"/> whose result is the <see cref="ColorMap"/> which was saved.</returns>
		Task<Assemble.Public.Data.Projects.ColorMap> UpdateProjectColorsAsync(int id, Assemble.Public.Data.Projects.ColorMap colorMap);

		/// <summary>
		/// Get the models associated with a project.
		/// </summary>
		/// <param name="id">Id of the project for which to return associated models.</param>
		/// <returns>List of model objects.</returns>
		IEnumerable<Model> GetModels(int id);

		/// <summary>
		/// Asynchronously gets the models associated with a project.
		/// </summary>
		/// <param name="id">Id of the project for which to return associated models.</param>
		/// <param name="cancellationToken">A <see cref="CancellationToken"/> that can be used to cancel the retrieval of models.</param>
		/// <returns>A <see cref="Task{TResult}"/> whose result is a list of model data entities that belong to the project.</returns>
		Task<IEnumerable<Model>> GetModelsAsync(int id, CancellationToken cancellationToken = default);

		/// <summary>
		/// Gets the saved views for a project.
		/// </summary>
		/// <param name="id">Id of the project for which to return views.</param>
		/// <returns>All the views associated with a project.</returns>
		IEnumerable<TakeoffView> GetViews<TId>(TId id);

		/// <summary>
		/// Asynchronously gets the saved views for a project.
		/// </summary>
		/// <param name="id">Id of the project for which to return views.</param>
		/// <returns>A <see cref="Task{TResult}"/> whose result is all the views associated with a project.</returns>
		Task<IEnumerable<TakeoffView>> GetViewsAsync<TId>(TId id);

		/// <summary>
		/// Get the users assigned to the project.
		/// </summary>
		/// <param name="id">Id of the project for which to return members.</param>
		/// <returns>List of project members.</returns>
		IEnumerable<UserRole> GetMembers<TId>(TId id);

		/// <summary>
		/// Asynchronously gets the users assigned to the project.
		/// </summary>
		/// <param name="id">Id of the project for which to return members.</param>
		/// <returns>A <see cref="Task{TResult}"/> whose result is the list of project members.</returns>
		Task<IEnumerable<UserRole>> GetMembersAsync<TId>(TId id);

		/// <summary>
		/// Get a single member of a project.
		/// </summary>
		/// <param name="id">The identifier of the project.</param>
		/// <param name="userId">The identifier of the user.</param>
		/// <returns>The requested user member.</returns>
		UserRole GetMember<TId>(TId id, TId userId);

		/// <summary>
		/// Asynchronously gets a single member of a project.
		/// </summary>
		/// <param name="id">The identifier of the project.</param>
		/// <param name="userId">The identifier of the user.</param>
		/// <returns>A <see cref="Task{TResult}"/> whose result is the requested user member.</returns>
		Task<UserRole> GetMemberAsync<TId>(TId id, TId userId);

		/// <summary>
		/// Asssign a user a role with a project. Update a current role if one exists.
		/// </summary>
		/// <param name="id">The identifier of the project.</param>
		/// <param name="userId">The identifier of the user.</param>
		/// <param name="roleId">The identifier of the role.</param>
		/// <returns>The object that was inserted.</returns>
		UserRole UpdateMembership<TId>(TId id, TId userId, TId roleId);

		/// <summary>
		/// Asynchronously asssigns a user a role with a project. Update existing role if one already exists.
		/// </summary>
		/// <param name="id">The identifier of the project.</param>
		/// <param name="userId">The identifier of the user.</param>
		/// <param name="roleId">The identifier of the role.</param>
		/// <returns>A <see cref="Task{TResult}"/> whose result is the role assigned.</returns>
		Task<UserRole> UpdateMembershipAsync<TId>(TId id, TId userId, TId roleId);

		/// <summary>
		/// Deletes a membership.
		/// </summary>
		/// <param name="id">The identifier of the project.</param>
		/// <param name="userId">The identifier of the user.</param>
		/// <returns>True if the membership is deleted, false otherwise.</returns>
		bool DeleteMembership<TId>(TId id, TId userId);

		/// <summary>
		/// Asynchronously deletes a membership.
		/// </summary>
		/// <param name="id">The identifier of the project.</param>
		/// <param name="userId">The identifier of the user.</param>
		/// <returns>A <see cref="Task{TResult}"/> whose result is <c>true</c> if the membership is deleted, <c>false</c> otherwise.</returns>
		Task<bool> DeleteMembershipAsync<TId>(TId id, TId userId);

		/// <summary>
		/// Updates the default dimensional unit type for a project.
		/// </summary>
		/// <param name="id">The identifier of the project.</param>
		/// <param name="unitType">The new <see cref="DimensionUnitTypes">unit type</see>.</param>
		/// <returns>Updated project.</returns>
		Project UpdateUnitType<TId>(TId id, DimensionUnitTypes unitType);

		/// <summary>
		/// Asynchronously updates the default dimensional unit type for a project.
		/// </summary>
		/// <param name="id">The identifier of the project.</param>
		/// <param name="unitType">The new <see cref="DimensionUnitTypes">unit type</see>.</param>
		/// <returns>A <see cref="Task{TResult}"/> whose result is the update <see cref="Project"/>.</returns>
		Task<Project> UpdateUnitTypeAsync<TId>(TId id, DimensionUnitTypes unitType);

		/// <summary>
		/// Update project properties.
		/// </summary>
		/// <param name="project">Project object to updat.</param>
		/// <returns>True if success.</returns>
		bool UpdateProject(Project project);

		/// <summary>
		/// Asynchronously update project properties.
		/// </summary>
		/// <param name="project">Project object to updat.</param>
		/// <returns>A <see cref="Task{TResult}"/> whose result is <c>true</c> if the project is updated successfully.</returns>
		Task<bool> UpdateProjectAsync(Project project);

		/// <summary>
		/// Get the REVIT category id to Assemble category mapping.
		/// </summary>
		/// <param name="id">Project id.</param>
		/// <returns>List of mapped objects.</returns>
		IEnumerable<Category> FindRevitIdMappedCodes<TId>(TId id);

		/// <summary>
		/// Get the REVIT category id to Assemble category mapping.
		/// </summary>
		/// <param name="id">Project id.</param>
		/// <returns>List of mapped objects.</returns>
		IEnumerable<Category> FindRevitIdMappedDataTreeCodes<TId>(TId id);

		/// <summary>
		/// Asynchronously gets the REVIT category id to Assemble category mapping.
		/// </summary>
		/// <param name="id">Project id.</param>
		/// <returns>A <see cref="Task{TResult}"/> whose result is the list of mapped objects.</returns>
		Task<IEnumerable<Category>> FindRevitIdMappedDataTreeCodesAsync<TId>(TId id);

		/// <summary>
		/// Gets a dictionary of project units using 'Quantity Id' as the key.
		/// </summary>
		/// <param name="id">The identifier of the project.</param>
		/// <returns> The dictionary of units.</returns>
		Dictionary<int, Unit> GetUnitsDictionary<TId>(TId id);

		/// <summary>
		/// Asynchronously gets a dictionary of project units using 'Quantity Id' as the key.
		/// </summary>
		/// <param name="id">The identifier of the project.</param>
		/// <returns>A <see cref="Task{TResult}"/> whose result is a dictionary of units.</returns>
		Task<Dictionary<int, Unit>> GetUnitsDictionaryAsync<TId>(TId id);

		/// <summary>
		/// Gets the shared views projects associated with a user.
		/// </summary>
		/// <returns>List of the shared views projects</returns>
		IEnumerable<SharedViewsProject> GetAuthenticatedSharedViewsProjects(int userId);

		/// <summary>
		/// Get's all the authenticated shared views projects associated with a user, include project without any shares. Do not include the guest projects.
		/// </summary>
		/// <returns>List of the shared views projects</returns>
		IEnumerable<SharedViewsProject> GetAllSharedViewsProjects(int userId);

		/// <summary>
		/// Copies assemble properties and property sets into a project.
		/// </summary>
		/// <param name="projectId">Project id.</param>
		void CopyAssemblePropertiesIntoProject(int projectId);

		/// <summary>
		/// Copy's BIM360 document info into database.
		/// </summary>
		/// <param name="projectId">Project id.</param>
		/// <param name="attachments">The attachments to be inserted into the project's document_mapping data table.</param>
		void AddBimDocumentAttachments(int projectId, List<string[]> attachments);

		/// <summary>
		/// Removes one document attachment, identified by instance id and URN, from the project.
		/// </summary>
		void DetachBimDocument(int projectId, int instanceId, string urn);

		/// <summary>
		/// Copy's the assemble property groups into the project.
		/// </summary>
		/// <param name="projectId">Project id.</param>
		void CopyAssemblePropertyGroupAndAssociationsIntoProject(int projectId);

		/// <summary>
		/// Load BIM360 document attachments.
		/// </summary>
		/// <param name="projectid">Project id.</param>
		/// <param name="instances">The instance identifiers to filter the result of the query.</param>
		List<string[]> LoadBimDocumentAttachments(int projectid, List<string> instances);

		/// <summary>
		/// Get a project configs by config id.
		/// </summary>
		/// <param name="settingId">Config id.</param>
		/// <returns>Project config setting data entity.</returns>
		ProjectConfigSetting GetConfigSettingById(int settingId);

		/// <summary>
		/// Asynchronously gets a project configs by config id.
		/// </summary>
		/// <param name="settingId">Config id.</param>
		/// <returns>A <see cref="Task{TResult}"/> whose result is the project config setting data entity.</returns>
		Task<ProjectConfigSetting> GetConfigSettingByIdAsync(int settingId);

		/// <summary>
		/// Get configs by project id.
		/// </summary>
		/// <param name="projectId">Project id.</param>
		/// <returns>Project config setting data entities.</returns>
		IEnumerable<ProjectConfigSetting> GetConfigSettings(int projectId);

		/// <summary>
		/// Asynchronously get configs by project id.
		/// </summary>
		/// <param name="projectId">Project id.</param>
		/// <returns>A <see cref="Task{TResult}"/> whose result is the project config setting data entities.</returns>
		Task<IEnumerable<ProjectConfigSetting>> GetConfigSettingsAsync(int projectId);

		/// <summary>
		/// Gets a project config by project id and config type.
		/// </summary>
		/// <param name="projectId">Project id.</param>
		/// <param name="type">Config type.</param>
		/// <returns>Project config setting data entity.</returns>
		ProjectConfigSetting GetConfigSettingByType(int projectId, string type);

		/// <summary>
		/// Gets a project config by project Id and model id.
		/// </summary>
		/// <param name="projectId">Project id.</param>
		/// <param name="modelId">Model id.</param>
		/// <param name="type">ProjectConfigSetting Type.</param>
		/// <returns>Project configs setting data entities.</returns>
		ProjectConfigSetting GetConfigSettingByType(int projectId, int modelId, string type);

		/// <summary>
		/// Asynchronously gets a project config by project Id and model id.
		/// </summary>
		/// <param name="projectId">Project id.</param>
		/// <param name="modelId">Model id.</param>
		/// <param name="type">ProjectConfigSetting Type.</param>
		/// <returns>A <see cref="Task{TResult}"/> whose result is the project config setting data entity.</returns>
		Task<ProjectConfigSetting> GetConfigSettingByTypeAsync(int projectId, int modelId, string type);

		/// <summary>
		/// Gets the project config data entities by project id and config type.
		/// </summary>
		/// <param name="projectId">Project id.</param>
		/// <param name="type">Config type.</param>
		/// <returns>Project config setting data entities.</returns>
		IEnumerable<ProjectConfigSetting> GetAllConfigSettingByType(int projectId, string type);

		/// <summary>
		/// Gets column persistence setting for a given project.
		/// </summary>
		/// <param name="projectId">Id of the project Id.</param>
		/// <returns>Project Column Persistence.</returns>
		ColumnPersistence GetProjectColumnPersistence(int projectId);

		/// <summary>
		/// Create a project's config setting.
		/// </summary>
		/// <param name="setting">Project config setting to update.</param>
		/// <returns>Inserted project config setting.</returns>
		ProjectConfigSetting CreateConfigSetting(ProjectConfigSetting setting);

		/// <summary>
		/// Asynchronously create a project's config setting.
		/// </summary>
		/// <param name="setting">Project config setting to update.</param>
		/// <returns>A <see cref="Task{TResult}"/> whose result is the inserted project config setting.</returns>
		Task<ProjectConfigSetting> CreateConfigSettingAsync(ProjectConfigSetting setting);

		/// <summary>
		/// Update a project's config setting.
		/// </summary>
		/// <param name="setting">Project config setting to update.</param>
		/// <returns>Return update project setting.</returns>
		ProjectConfigSetting UpdateConfigSetting(ProjectConfigSetting setting);

		/// <summary>
		/// Asynchronously update a project's config setting.
		/// </summary>
		/// <param name="setting">Project config setting to update.</param>
		/// <returns>A <see cref="Task{TResult}"/> whose result is the updated project setting.</returns>
		Task<ProjectConfigSetting> UpdateConfigSettingAsync(ProjectConfigSetting setting);

		/// <summary>
		/// Deletes a project's config setting.
		/// </summary>
		/// <param name="settingId">Project config setting id to delete.</param>
		void DeleteConfigSetting(int settingId);

		/// <summary>
		/// Asynchronously deletes a project's config setting.
		/// </summary>
		/// <param name="settingId">Project config setting id to delete.</param>
		/// <returns>An awaitable <see cref="Task"/>.</returns>
		Task DeleteConfigSettingAsync(int settingId);
	}
}
