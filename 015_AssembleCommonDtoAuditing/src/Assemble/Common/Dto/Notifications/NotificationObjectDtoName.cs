/*
 * Notification object kinds are numbered from 1, so the default value 0 matches no member.
 */
namespace Assemble.Common.Dto.Notifications
{
    public enum NotificationObjectDtoName
    {
        Project = 1,
        AddedAssembleProperty = 2,
        DeletedAssembleProperty = 3,
        HiddenAssembleProperty = 4
    }
}
