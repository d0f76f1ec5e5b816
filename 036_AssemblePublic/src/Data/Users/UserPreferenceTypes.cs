/*
 * Preference keys are grouped by thousands: view keys in the 1000s, seen-flags in the 2000s and
 * hide-modal flags in the 5000s. A second enum gives three toggle levels from DefaultValue at 0.
 */
namespace Assemble.Public.Data.Users
{
    public enum UserPreferenceTypes
    {
        StarredView = 1000,
        LastSeenView = 1001,
        HasSeenSampleIntro = 2000,
        HasSeenProjectDashboard = 2001,
        HasSeenModelDashboard = 2002,
        HideSharedViewHelperModal = 5000,
        HideUnsharedViewHelperModal = 5001
    }

    public enum VisibilityToggleLevel
    {
        DefaultValue,
        Organization,
        User
    }
}
