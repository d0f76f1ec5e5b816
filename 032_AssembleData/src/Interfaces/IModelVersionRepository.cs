/*
 * Data-access contract for model versions. It covers lookups by integer id, Guid, model, project,
 * or model plus version number; writes such as save, insert, delete and statistics updates; and
 * helpers that work from a model-version schema string. Most operations come as a synchronous and
 * Task-returning pair. Several take an optional IDbTransaction that defaults to null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

using Assemble.Domain.Entities;
using Assemble.Domain.BusinessObjects;

namespace Assemble.Data.Interfaces;

public interface IModelVersionRepository
{
	ModelVersion FindById(int versionId);
	Task<ModelVersion> FindByIdAsync(int versionId);
	/// <summary>
	/// The params array lets callers pass ids inline, as FindAllById(3, 7), or as an existing int
	/// array.
	/// </summary>
	IEnumerable<ModelVersion> FindAllById(params int[] versionIds);
	Task<IEnumerable<ModelVersion>> FindAllByIdAsync(params int[] versionIds);

	ModelVersion FindByGuid(Guid modelVersionGuid);
	Task<ModelVersion> FindByGuidAsync(Guid modelVersionGuid);
	/// <summary>
	/// A call with only a Guid binds to the one-argument overload above, because C# prefers the
	/// candidate that needs no default arguments. Supply completedStatusOnly or a token to reach
	/// this one.
	/// </summary>
	Task<ModelVersion> FindByGuidAsync(Guid guid, bool completedStatusOnly = true, CancellationToken cancellationToken = default);
	/// <summary>
	/// Only an async form exists for the batch Guid lookup. completedStatusOnly defaults to true
	/// here, as in the model-based lookups below.
	/// </summary>
	Task<IEnumerable<ModelVersion>> FindAllByGuidAsync(Guid[] guids, bool completedStatusOnly = true, CancellationToken cancellationToken = default);

	IEnumerable<ModelVersion> FindAllByModelId(int modelId, bool completedStatusOnly = true, IDbTransaction transaction = null);

	IEnumerable<ModelVersion> FindAllByProjectId(int modelId, bool completedStatusOnly = true);
	Task<IEnumerable<ModelVersion>> FindAllByModelIdAsync(int modelId, bool completedStatusOnly = true, IDbTransaction transaction = null);

	/// <summary>
	/// Offered only synchronously.
	/// </summary>
	ModelVersion FindByModelAndVersionNumber(int modelId, int versionNumber);

// Writes
	bool Save(ModelVersion item);
	Task<bool> SaveAsync(ModelVersion item, CancellationToken cancellationToken = default);

	/// <summary>
	/// The flag is passed through with the version entity. The overload below takes just the id and
	/// has no async form.
	/// </summary>
	void UpdateStatistics(ModelVersion modelVersion, bool turnOffCurtainWallGhostFilter);
	Task UpdateStatisticsAsync(ModelVersion modelVersion, bool turnOffCurtainWallGhostFilter);

	void UpdateStatistics(int id, bool turnOffCurtainWallGhostFilter);


	/// <summary>
	/// Takes ids as IEnumerable&lt;int&gt;, unlike the params arrays used by FindAllById.
	/// </summary>
	IEnumerable<VersionDeltaTime> GetVersionDeltaTimes(IEnumerable<int> modelVersionIds);
	Task<IEnumerable<VersionDeltaTime>> GetVersionDeltaTimesAsync(IEnumerable<int> modelVersionIds);

	bool Delete(ModelVersion item, IDbTransaction transaction = null);
	Task<bool> DeleteAsync(ModelVersion modelVersion, IDbTransaction transaction = null);

	/// <summary>
	/// Returns the inserted ModelVersion, while Save reports only a bool.
	/// </summary>
	ModelVersion Insert(ModelVersion modelVersion);
	Task<ModelVersion> InsertAsync(ModelVersion modelVersion, CancellationToken cancellationToken = default);

// Utils
	Dictionary<string, long> GetSourceDocumentIdDictionary(string modelVersionSchema);

	/// <summary>
	/// Works from a schema name string rather than a version id or entity.
	/// </summary>
	bool GetHasMultipleSourceDocumentIds(string modelVersionSchema);

	Task<bool> GetHasMultipleSourceDocumentIdsAsync(string modelVersionSchema);

	bool DeleteByModelId(int modelId, IDbTransaction transaction = null);
	Task<bool> DeleteByModelIdAsync(int modelId, IDbTransaction transaction = null);
}
