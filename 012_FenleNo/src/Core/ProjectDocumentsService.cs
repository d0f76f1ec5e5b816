/*
 * Saves document mapping metadata for a project by passing the project id and metadata unchanged
 * to the IProjectDocumentsService given to the constructor; it holds no other state.
 */
using FenleNo.Interfaces;

namespace FenleNo.Core
{
    public class ProjectDocumentsService : IProjectDocumentsService
    {
        private IProjectDocumentsService _projectDocumentsRepository;

        public ProjectDocumentsService(IProjectDocumentsService projectDocumentsRepository)
        {
            _projectDocumentsRepository = projectDocumentsRepository;
        }

        public void SaveDocumentMapping(int projectId, string metadata)
        {
            _projectDocumentsRepository.SaveDocumentMapping(projectId, metadata);
        }
    }
}
