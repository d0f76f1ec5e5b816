/*
 * Declares project sheet retrieval, where isInitial defaults to true and modelId and versionId
 * default to zero.
 */
namespace FenleNo.Interfaces;

public interface ISheetsService
{
    public ProjectSheets GetProjectSheets(int projectId, bool isInitial = true, int modelId = 0, int versionId = 0);
    public Task<ProjectSheets> GetProjectSheetsAsync(int projectId, bool isInitial = true, int modelId = 0, int versionId = 0);
}
