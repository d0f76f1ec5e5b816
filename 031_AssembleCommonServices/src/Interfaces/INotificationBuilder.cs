/*
 * Declares one method that turns a notification request into a hub notification DTO.
 */
using Assemble.Common.Dto.Notifications;

namespace Assemble.Common.Services.Interfaces;

public interface INotificationBuilder {
    HubServiceNotificationDto BuildNotificationRequest(NotificationRequestDto request);
}
