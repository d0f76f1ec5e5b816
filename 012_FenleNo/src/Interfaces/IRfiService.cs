/*
 * Declares project-scoped operations on RFI links, RFI metadata and unlinking. Each has a
 * synchronous form and a Task-returning form that take the same arguments.
 */
using Assemble.Domain.Entities;
namespace FenleNo.Interfaces;

public interface IRfiService
{
    void SaveProjectRfiLinks(int projectId, List<ProjectRfiLink> rfiLinks);
    Task  SaveProjectRfiLinksAsync(int projectId, List<ProjectRfiLink> rfiLinks);
    /// <summary>
    /// Takes source-id strings in addition to the project id and returns a concrete list.
    /// </summary>
    List<ProjectRfiLink> LoadProjectRfiLinks(int projectId, List<string> sourceIds);
    Task<List<ProjectRfiLink>> LoadProjectRfiLinksAsync(int projectId, List<string> sourceIds);
    List<ProjectRfiMeta> LoadProjectRfisMeta(int projectId);
    Task<List<ProjectRfiMeta>> LoadProjectRfisMetaAsync(int projectId);
    void UpdateProjectRfiMeta(int projectId, List<ProjectRfiMeta> rfiMeta);
    Task UpdateProjectRfiMetaAsync(int projectId, List<ProjectRfiMeta> rfiMeta);
    void UnlinkRfis(int projectId, ProjectRfiUnlink rfiUnlink);
    Task UnlinkRfisAsync(int projectId, ProjectRfiUnlink rfiUnlink);
}
