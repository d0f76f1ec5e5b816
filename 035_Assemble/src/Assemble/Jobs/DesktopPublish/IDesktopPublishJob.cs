namespace Assemble.Jobs.DesktopPublish;

/// <summary>
/// Enqueued by the back end on the "desktop_publish" queue; the worker implements it.
/// </summary>
public interface IDesktopPublishJob : IAssembleJob<DesktopPublishParameters>
{
}
