/*
 * Contract for reading and saving project references, optionally narrowed by a type string. Most
 * reads and writes are offered in both synchronous and Task-returning forms.
 */
namespace Assemble.Data.Interfaces;

using System.Collections.Generic;
using System.Threading.Tasks;

using Assemble.Public.Data.Projects;

public interface IProjectReferenceRepository
{
	IEnumerable<ProjectReference> Get(int projectId);
	Task<IEnumerable<ProjectReference>> GetAsync(int projectId);
	IEnumerable<ProjectReference> Get(int projectId, string type);
	Task<IEnumerable<ProjectReference>> GetAsync(int projectId, string type);
	/// <summary>
	/// Only an async form exists for fetching a single reference.
	/// </summary>
	Task<ProjectReference> GetFirstAsync(int projectId, string type);
	/// <summary>
	/// One call covers many projects for a single reference type. The result is keyed by int and
	/// holds values typed as object.
	/// </summary>
	Dictionary<int, object> GetSerializedData(IEnumerable<int> projectIds, string referenceType);
	Task<Dictionary<int, object>> GetSerializedDataAsync(IEnumerable<int> projectIds, string referenceType);
	void Save(ProjectReference reference);
	Task SaveAsync(ProjectReference reference);
}
