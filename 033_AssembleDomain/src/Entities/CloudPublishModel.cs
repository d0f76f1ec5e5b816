/*
 * Records a model's latest published and remote URNs and its lineage URN.
 */
namespace Assemble.Domain.Entities;

public class CloudPublishModel
{
    public int Id { get; set; }

    public int ModelId { get; set; }

    public string LatestPublishedUrn { get; set; }

    public string LatestRemoteUrn { get; set; }

    public string LineageUrn { get; set; }
}
