using System.Collections.Generic;

namespace Assemble.Common.Dto.Notifications
{
    /// <summary>
    /// A request to notify recipients of an action; payload entries are read by name.
    /// </summary>
    public class NotificationRequestDto
    {
        public NotificationActionDtoEnum NotificationAction { get; set; }
        public DeliveryTypeDtoEnum? RequiredDeliveryType { get; set; }
        public NotificationUserDto TriggeredBy { get; set; }
        public List<NotificationUserDto> Recipients { get; set; } = new List<NotificationUserDto>();
        public List<NotificationPayloadDto> Payload { get; set; } = new List<NotificationPayloadDto>();
    }

    public class NotificationUserDto
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public int? AccountId { get; set; }
    }

    /// <summary>
    /// Object is either JSON text or an object read through dynamic member access.
    /// </summary>
    public class NotificationPayloadDto
    {
        public string Name { get; set; }
        public object Object { get; set; }
    }
}
