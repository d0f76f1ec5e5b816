/*
 * Records a webhook id and location registered for a project.
 */
namespace Assemble.Domain.Entities;

public class CloudPublishWebhook
{
    public int Id { get; set; }

    public int ProjectId { get; set; }

    public string WebhookId { get; set; }

    public string Location { get; set; }
}
