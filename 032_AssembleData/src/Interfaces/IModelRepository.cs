/*
 * Declares lookup, write and delete operations for models, keyed by int id, name, Guid or project
 * id. Most calls come as sync and async pairs. FindByGuidAsync, PartialUpdateByGuidAsync and
 * DeleteByGuidAsync are async-only, and FindAll is sync-only. Deletes and the active-version
 * update take an optional IDbTransaction so they can run within a caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

using Assemble.Domain.Entities;
using Assemble.Data.Repositories;

namespace Assemble.Data.Interfaces;

public interface IModelRepository
{
	Model FindById(int modelId);

	Task<Model> FindByIdAsync(int modelId);

	/// <summary>
	/// params lets callers pass ids inline, as in FindAllById(3, 7), or pass an existing array. A
	/// call with no ids also compiles.
	/// </summary>
	IEnumerable<Model> FindAllById(params int[] modelIds);

	Task<IEnumerable<Model>> FindAllByIdAsync(params int[] modelIds);

	Model FindByName(string name);

	Task<Model> FindByNameAsync(string name);

	Task<Model> FindByGuidAsync(Guid id, CancellationToken cancellationToken = default);

	IEnumerable<Model> FindAllByProjectId(int projectId);

	Task<IEnumerable<Model>> FindAllByProjectIdAsync(int projectId, CancellationToken cancellationToken = default);

	IEnumerable<Model> FindAll();

	/// <summary>
	/// Returns a Model rather than a bool, and can join a caller's transaction through trans.
	/// </summary>
	Model UpdateActiveVersionToLatestCompleted(Model model, IDbTransaction trans = null);

	Task<Model> UpdateActiveVersionToLatestCompletedAsync(Model model, IDbTransaction trans = null);

	/// <summary>
	/// Generic over the key type TId, so one method accepts any id type the implementation handles.
	/// It returns takeoff views.
	/// </summary>
	IEnumerable<TakeoffView> GetViews<TId>(TId id);

	Task<IEnumerable<TakeoffView>> GetViewsAsync<TId>(TId id);

	bool InsertOrUpdate(Model item);

	Task<bool> InsertOrUpdateAsync(Model item);

	bool Insert(Model item);

	Task<bool> InsertAsync(Model model);

	bool Update(Model item);

	Task<bool> UpdateAsync(Model item);

	/// <summary>
	/// Matches the model by Guid, and only the async form exists.
	/// </summary>
	Task<bool> PartialUpdateByGuidAsync(Model item, CancellationToken cancellationToken = default);

	bool DeleteById(int modelId, IDbTransaction transaction = null);

	Task<bool> DeleteByIdAsync(int modelId, IDbTransaction transaction = null, CancellationToken cancellationToken = default);

	Task<bool> DeleteByGuidAsync(Guid modelGuid, IDbTransaction transaction = null, CancellationToken cancellationToken = default);

	/// <summary>
	/// Deletes by project rather than by model, with the same optional transaction as the per-model
	/// deletes.
	/// </summary>
	bool DeleteByProjectId(int projectId, IDbTransaction transaction = null);

	Task<bool> DeleteByProjectIdAsync(int projectId, IDbTransaction transaction = null);
}
