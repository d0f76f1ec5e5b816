/*
 * Contract for a project's cloud publish records: each model's origin with its published URN,
 * updated through remote and lineage URNs, and a webhook per project with its location.
 */
using System.Threading.Tasks;

using Assemble.Domain.Entities;

namespace FenleNo.Interfaces
{
    public interface ICloudPublishService
    {
        Task SaveModelOrigin(int projectId, int modelId, string publishedUrn);
        CloudPublishModel GetModelOrigin(int modelId);

        Task UpdateModelOrigin(int projectId, string latestRemoteUrn, string lineageUrn);
        Task DeleteModelOrigin(int modelId);

        Task SaveWebhook(int projectId, string webhookId, string location);
        CloudPublishWebhook GetWebhook( int projectId);
        Task DeleteWebhook(int projectId);
    }
}
