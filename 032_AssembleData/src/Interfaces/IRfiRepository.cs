/*
 * Contract for a project's RFI links and RFI metadata. Every operation is scoped by project id and
 * offered as a synchronous and Task-returning pair.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Assemble.Domain.Entities;

namespace Assemble.Data.Interfaces;

public interface IRfiRepository
{
	void SaveProjectRfiLinks(int projectId, List<ProjectRfiLink> rfiLinks);

	Task SaveProjectRfiLinksAsync(int projectId, List<ProjectRfiLink> rfiLinks);

	/// <summary>
	/// The sourceIds list is passed alongside the project id, so callers load links for specific
	/// sources rather than the whole project.
	/// </summary>
	List<ProjectRfiLink> LoadProjectRfiLinks(int projectId, List<string> sourceIds);

	Task<List<ProjectRfiLink>> LoadProjectRfiLinksAsync(int projectId, List<string> sourceIds);

	List<ProjectRfiMeta> LoadProjectRfisMeta(int projectId);

	Task<List<ProjectRfiMeta>> LoadProjectRfisMetaAsync(int projectId);

	void UpdateProjectRfiMeta(int projectId, List<ProjectRfiMeta> rfiMeta);

	Task UpdateProjectRfiMetaAsync(int projectId, List<ProjectRfiMeta> rfiMeta);

	/// <summary>
	/// Takes one ProjectRfiUnlink object rather than a list.
	/// </summary>
	void UnlinkRfis(int projectId, ProjectRfiUnlink rfiUnlink);

	Task UnlinkRfisAsync(int projectId, ProjectRfiUnlink rfiUnlink);
}
