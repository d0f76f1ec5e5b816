/*
 * Declares sending a notification request, with a blocking and an asynchronous form.
 */
using Assemble.Common.Dto.Notifications;

namespace Assemble.Common.Services.Interfaces;

public interface INotificationService {
    void Notify(NotificationRequestDto request);
    Task NotifyAsync(NotificationRequestDto item);
}
