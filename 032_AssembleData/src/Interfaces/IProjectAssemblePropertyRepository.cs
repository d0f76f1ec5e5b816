namespace Assemble.Data.Interfaces;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Domain.BusinessObjects.ProjectAssembleProperties;
using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;
using Assemble.Domain.Persistence;

/// <summary>
/// Interface for <see cref="ProjectAssemblePropertyRepository"/>.
/// </summary>
public interface IProjectAssemblePropertyRepository
{
	/// <summary>
	/// Gets the list of properties for a project - that is: assigned to a project.
	/// </summary>
	/// <param name="projectId">Project id.</param>
	/// <returns>List of properties for the project.</returns>
	IEnumerable<IProjectAssembleProperty> GetProperties(int projectId);

	/// <summary>
	/// Asynchronously gets the list of properties for a project - that is: assigned to a project.
	/// </summary>
	/// <param name="projectId">Project id.</param>
	/// <returns>A <see cref="Task{TResult}"/> whose result is the list of properties for the project.</returns>
	Task<IEnumerable<IProjectAssembleProperty>> GetPropertiesAsync(int projectId);

	/// <summary>
	/// Gets the list of all assemble project properties for a project.
	/// Use sparingly - no user gets to see all properties.
	/// </summary>
	/// <param name="projectId">Project id.</param>
	/// <returns>List of all properties in the project's domain.</returns>
	IEnumerable<SqlColumnInformation> GetAllProperties(int projectId);

	/// <summary>
	/// Gets the properties associated with a project as well as their lookup values for UI dropdowns.
	/// </summary>
	/// <param name="projectId">Project id.</param>
	/// <returns>List of properties with UI dropdown field lists.</returns>
	IEnumerable<ProjectAssemblePropertyLookupValues> GetPropertiesWithLookupValues(int projectId);
	/// <summary>
	/// Gets the properties associated with a project as well as their lookup values for UI dropdowns.
	/// </summary>
	/// <param name="projectId">Project id.</param>
	/// <param name="cancellation">A <see cref="CancellationToken"/> that can be used to cancel the retrieval of property lookup values.</param>
	/// <returns>A <see cref="Task{TResult}"/> whose result is a list of properties with UI dropdown field lists.</returns>
	Task<IEnumerable<ProjectAssemblePropertyLookupValues>> GetPropertiesWithLookupValuesAsync(int projectId, CancellationToken cancellation);
}
