/*
 * Implements the project documents repository contract with one per-project document-mapping save
 * method.
 */
using Assemble.Data.Interfaces;

namespace Assemble.Data.Repositories
{
    public class ProjectDocumentsRepository : IProjectDocumentsRepository
    {


        public void SaveDocumentMapping(int projectId, string metadata)
        {
                
        }
    }
}
