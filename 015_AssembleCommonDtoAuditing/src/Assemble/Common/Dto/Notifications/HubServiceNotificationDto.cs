/*
 * Pairs a notification template with the people it goes to. HubServiceNotificationUser holds a
 * name and an email. HubServiceNotificationDto holds the template and a Recipients list that
 * starts empty, so callers can add to it without a null check.
 */
using System.Collections.Generic;

namespace Assemble.Common.Dto.Notifications
{
    public class HubServiceNotificationUser
    {
        public HubServiceNotificationUser(string name, string email)
        {
            Name = name;
            Email = email;
        }

        public string Name { get; set; }
        public string Email { get; set; }
    }

    /// <summary>
    /// A filled template with the users it is sent to.
    /// </summary>
    public class HubServiceNotificationDto
    {
        public HubServiceNotificationDto(NotificationTemplateBase model)
        {
            Model = model;
        }

        public NotificationTemplateBase Model { get; set; }
        public List<HubServiceNotificationUser> Recipients { get; set; } = new List<HubServiceNotificationUser>();
    }
}
