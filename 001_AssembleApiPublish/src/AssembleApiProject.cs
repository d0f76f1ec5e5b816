/*
 * Wraps a data-layer Project as a read-only IAssembleProject that reports its ProjectId and
 * ProjectName.
 */
using Assemble.Public.Data.Projects;
using Assemble.Public.Publish;

namespace Assemble.Api.Publish
{
    public class AssembleApiProject : IAssembleProject
    {
        private readonly Project _project;

        public AssembleApiProject(Project project)
        {
            _project = project;
        }

        public int Id => _project.ProjectId;
        public string Name => _project.ProjectName;
    }
}
