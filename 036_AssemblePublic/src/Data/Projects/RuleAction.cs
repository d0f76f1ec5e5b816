/*
 * Show and hide actions, where an unset value reads as Unknown, 0.
 */
namespace Assemble.Public.Data.Projects
{
    public enum RuleAction
    {
        Unknown,
        ShowOnly,
        HideAll,
        UnhideSelected,
        HideSelected,
        HideOthersSelected
    }
}
