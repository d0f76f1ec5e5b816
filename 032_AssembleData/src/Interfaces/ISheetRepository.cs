namespace Assemble.Data.Interfaces;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Assemble.Domain.Entities;
using MicroOrm.Dapper.Repositories;

/// <summary>
/// Handles the database calls for project sheets.
/// </summary>
public interface ISheetRepository : IDapperRepository<Sheet>
{
	/// <summary>
	/// Returns all the sheets of the given model versions.
	/// </summary>
	/// <param name="modelVersionIds">List of model version ids.</param>
	/// <returns>A list of sheets of the given model versions.</returns>
	List<Sheet> GetByModelVersions(params int[] modelVersionIds);

	/// <summary>
	/// Asynchronously returns all the sheets of the given model versions.
	/// </summary>
	/// <param name="modelVersionIds">List of model version ids.</param>
	/// <returns>A <see cref="Task{TResult}"/> whose result is a list of sheets of the given model versions.</returns>
	Task<List<Sheet>> GetByModelVersionsAsync(params int[] modelVersionIds);

	/// <summary>
	/// Deletes all sheets in a model version based on the model version id.
	/// </summary>
	/// <param name="modelVersionId">Model version id.</param>
	void DeleteByModelVersion(int modelVersionId);

	/// <summary>
	/// Asynchronously deletes all sheets in a model version based on the model version id.
	/// </summary>
	/// <param name="modelVersionId">Model version id.</param>
	/// <param name="cancellationToken">A <see cref="CancellationToken"/> that can be used to cancel the delete operation.</param>
	/// <returns>An awaitable <see cref="Task"/>.</returns>
	Task DeleteByModelVersionAsync(int modelVersionId, CancellationToken cancellationToken = default);

	/// <summary>
	/// Insert or update a front end sheet.
	/// </summary>
	/// <param name="sheet">The front end sheet to insert or update.</param>
	/// <returns>The inserted or updated front end sheet.</returns>
	Sheet InsertOrUpdate(Domain.Entities.Sheet sheet);
}
