/*
 * Declares binary resource lookups on top of the generic MicroOrm Dapper repository contracts.
 * Callers get the inherited CRUD plus queries scoped by project, model or model version.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Assemble.Domain.Entities;
using MicroOrm.Dapper.Repositories;
using MicroOrm.Dapper.Repositories.SqlGenerator;

namespace Assemble.Data.Interfaces;

public interface IBinaryResourceRepository : IDapperRepository<BinaryResource>, IReadOnlyDapperRepository<BinaryResource>
{
	List<BinaryResource> GetByProject(int projectId);
	List<BinaryResource> GetByModel(int modelId);
	List<BinaryResource> GetByModelVersion(int modelVersionId);
	/// <summary>
	/// This overload narrows the model-version lookup by a type string. The async method on the
	/// next line takes the same two arguments.
	/// </summary>
	List<BinaryResource> GetByModelVersion(int modelVersionId, string type);
	Task<List<BinaryResource>> GetByModelVersionAsync(int modelVersionId, string type);
}
