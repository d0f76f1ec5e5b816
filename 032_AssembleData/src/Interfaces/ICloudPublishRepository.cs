/*
 * Declares storage for cloud-publish state: a model origin record and a per-project webhook
 * record, each with save, read and delete.
 */
using System.Threading.Tasks;
using Assemble.Domain.Entities;

namespace Assemble.Data.Interfaces
{
	public interface ICloudPublishRepository
	{
		Task SaveModelOrigin(int projectId, int modelId, string publishedUrn);

		CloudPublishModel GetModelOrigin(int modelId);

		/// <summary>
		/// This method is keyed by project id, unlike the other origin methods, which take a model
		/// id.
		/// </summary>
		Task UpdateModelOrigin(int projectId, string latestRemoteUrn, string lineageUrn);

		Task DeleteModelOrigin(int modelId);

		Task SaveWebhook(int projectId, string webhookId, string location);

		CloudPublishWebhook GetWebhook(int projectId);

		Task DeleteWebhook(int projectId);
	}
}
