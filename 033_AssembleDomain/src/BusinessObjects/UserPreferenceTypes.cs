/*
 * User preference keys, numbered in groups by thousands: views, seen flags, panels and helper
 * modals.
 */
namespace Assemble.Domain.BusinessObjects
{
    public enum UserPreferenceTypes
    {
        /// <summary>
        /// No member equals zero.
        /// </summary>
        StarredView = 1000,

        LastSeenView = 1001,

        HasSeenSampleIntro = 2000,

        HasSeenProjectDashboard = 2001,

        HasSeenModelDashboard = 2002,

        ModelTreePanel = 3001,

        FiltersPanel = 3002,

        SelectionBarPanel = 3003,

        HideSharedViewHelperModal = 5000,

        HideUnsharedViewHelperModal = 5001,
    }
}
