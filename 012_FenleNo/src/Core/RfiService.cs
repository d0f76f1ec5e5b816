/*
 * Exposes project RFI operations (saving and loading links, loading and updating metadata, and
 * unlinking), each as a synchronous and an asynchronous method that forwards its arguments
 * straight to the RFI repository and returns whatever it returns. The service holds no state
 * beyond the injected repository. How each call handles empty lists, unknown project ids or
 * failures is therefore decided entirely by the repository.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using FenleNo.Interfaces;

namespace FenleNo.Core
{
    public class RfiService : IRfiService
    {
        private readonly IRfiRepository _rfiRepository;

        public RfiService(IRfiRepository rfiRepository)
        {
            _rfiRepository = rfiRepository;
        }

        public void SaveProjectRfiLinks(int projectId, List<ProjectRfiLink> rfiLinks)
        {
            _rfiRepository.SaveProjectRfiLinks(projectId, rfiLinks);
        }

        public async Task SaveProjectRfiLinksAsync(int projectId, List<ProjectRfiLink> rfiLinks)
        {
            await _rfiRepository.SaveProjectRfiLinksAsync(projectId, rfiLinks);
        }

        /// <summary>
        /// Only the link lookup takes a list of source ids; which links match them is left to the
        /// repository.
        /// </summary>
        public List<ProjectRfiLink> LoadProjectRfiLinks(int projectId, List<string> sourceIds)
        {
            return _rfiRepository.LoadProjectRfiLinks(projectId, sourceIds);
        }

        public async Task<List<ProjectRfiLink>> LoadProjectRfiLinksAsync(int projectId, List<string> sourceIds)
        {
            return await _rfiRepository.LoadProjectRfiLinksAsync(projectId, sourceIds);
        }

        public List<ProjectRfiMeta> LoadProjectRfisMeta(int projectId)
        {
            return _rfiRepository.LoadProjectRfisMeta(projectId);
        }

        public async Task<List<ProjectRfiMeta>> LoadProjectRfisMetaAsync(int projectId)
        {
            return await _rfiRepository.LoadProjectRfisMetaAsync(projectId);
        }

        public void UpdateProjectRfiMeta(int projectId, List<ProjectRfiMeta> rfiMeta)
        {
            _rfiRepository.UpdateProjectRfiMeta(projectId, rfiMeta);
        }

        public async Task UpdateProjectRfiMetaAsync(int projectId, List<ProjectRfiMeta> rfiMeta)
        {
            await _rfiRepository.UpdateProjectRfiMetaAsync(projectId, rfiMeta);
        }

        /// <summary>
        /// Unlinking is passed as a single ProjectRfiUnlink object per call rather than as a list.
        /// </summary>
        public void UnlinkRfis(int projectId, ProjectRfiUnlink rfiUnlink)
        {
            _rfiRepository.UnlinkRfis(projectId, rfiUnlink);
        }

        public async Task UnlinkRfisAsync(int projectId, ProjectRfiUnlink rfiUnlink)
        {
            await _rfiRepository.UnlinkRfisAsync(projectId, rfiUnlink);
        }
    }
}
