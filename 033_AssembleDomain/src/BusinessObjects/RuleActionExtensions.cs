/*
 * Classifies rule actions: only HideOthersSelected, HideSelected and UnhideSelected count as
 * selection actions.
 */
using Assemble.Public;
using System.Linq.Expressions;

namespace Assemble.Domain.BusinessObjects
{
    public static class RuleActionExtensions
    {
        public static bool IsSelectionAction(this RuleAction action)
        {
            return action == RuleAction.HideOthersSelected || action == RuleAction.HideSelected || action == RuleAction.UnhideSelected;
        }
    }
}
