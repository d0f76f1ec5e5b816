/*
 * Project record for a deleted project, with the same shape as ProjectDto.
 */
namespace Assemble.Common.Dto.Auditing.ObjectResults
{
    public class DeletedProjectDto : ProjectDto
    {
    }
}
