/*
 * Deletes every issue that belongs to the given project.
 */
namespace FenleNo.Interfaces
{
    public interface IIssueService
    {
        void DeleteAllProjectIssues(int projectId);
    }
}
