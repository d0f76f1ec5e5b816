/*
 * Notification delivery channels with explicit numbers, so reordering the members does not change
 * their values.
 */
namespace Assemble.Common.Dto.Notifications
{
    public enum DeliveryTypeDtoEnum
    {
        UserPreference = 0,
        Email = 1,
        AggregatedEmail = 2,
        AssembleApplication = 3        
    }
}
