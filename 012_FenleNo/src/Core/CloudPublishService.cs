/*
 * Passes cloud publish operations straight through to the cloud publish repository, adding no
 * logic of its own. Model origins link a project and model to a published URN, and webhooks are
 * stored per project with an id and location. The async methods await the repository call, so its
 * exceptions surface to the caller.
 */
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using FenleNo.Interfaces;
using System.Threading.Tasks;

namespace FenleNo.Core
{
    public class CloudPublishService : ICloudPublishService
    {
        private ICloudPublishRepository _cloudPublishRepository;

        public CloudPublishService(ICloudPublishRepository cloudPublishRepository)
        {
            _cloudPublishRepository = cloudPublishRepository;
        }

        public async Task DeleteModelOrigin(int modelId)
        {
            await _cloudPublishRepository.DeleteModelOrigin(modelId);
        }

        public async Task DeleteWebhook(int projectId)
        {
            await _cloudPublishRepository.DeleteWebhook(projectId);
        }

        public CloudPublishModel GetModelOrigin(int modelId)
        {
            return _cloudPublishRepository.GetModelOrigin(modelId);
        }

        public CloudPublishWebhook GetWebhook(int projectId)
        {
            return _cloudPublishRepository.GetWebhook(projectId);
        }

        /// <summary>
        /// Records where a model was published, keyed by both the project and model ids.
        /// </summary>
        public async Task SaveModelOrigin(int projectId, int modelId, string publishedUrn)
        {
            await _cloudPublishRepository.SaveModelOrigin(projectId, modelId, publishedUrn);
        }

        public async Task SaveWebhook(int projectId, string webhookId, string location)
        {
            await _cloudPublishRepository.SaveWebhook(projectId, webhookId, location);
        }

        /// <summary>
        /// Takes a project id, not a model id, together with the latest remote and lineage URNs.
        /// </summary>
        public async Task UpdateModelOrigin(int projectId, string latestRemoteUrn, string lineageUrn)
        {
            await _cloudPublishRepository.UpdateModelOrigin(projectId, latestRemoteUrn, lineageUrn);
        }
    }
}
