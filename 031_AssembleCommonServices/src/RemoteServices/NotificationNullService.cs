/*
 * Implements the notification service with methods that do nothing. The async form returns an
 * already completed task.
 */
using Assemble.Common.Services.Interfaces;
using Assemble.Common.Dto.Notifications;

namespace Assemble.Common.Services.RemoteServices;

public class NotificationNullService : INotificationService {
    public void Notify(NotificationRequestDto request) {
    }

    public Task NotifyAsync(NotificationRequestDto item) {
        return Task.CompletedTask;
    }
}
