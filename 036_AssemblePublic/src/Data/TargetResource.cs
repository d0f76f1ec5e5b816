/*
 * Resource kinds, where Null is an ordinary member valued 6, not a null reference.
 */
namespace Assemble.Public.Data
{
    public enum TargetResource
    {
        Project,
        Model,
        ModelVersion,
        FederatedView,
        LegacyView,
        Attachment,
        Null
    }
}
