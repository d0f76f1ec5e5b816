/*
 * Publish progress stages listed from start through finalizing, followed by three outcomes:
 * successful, canceled and failed.
 */
namespace Assemble.Public.Publish
{
    public enum PublishEvent
    {
        StartPublish,
        CreateModelVersion,
        PublishDocument,
        PublishCategory,
        PublishObject,
        Finalizing,
        PublishSuccessful,
        PublishCanceled,
        PublishFailed
    }
}
