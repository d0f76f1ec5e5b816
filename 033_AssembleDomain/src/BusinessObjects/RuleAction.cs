/*
 * Actions a rule can perform; Unknown is the zero default.
 */
using Assemble.Domain.Entities;

namespace Assemble.Domain.BusinessObjects
{
    public enum RuleAction
    {
        Unknown,
        /* Visibility rules in presentation order */
        ShowOnly, HideAll, UnhideSelected, HideSelected, HideOthersSelected,
        /// <summary>
        /// Members from here on are numbered by position, so insertions shift them.
        /// </summary>
        Union,
        Clear,
        Invert,
        Listing,
        ExcludingSelect,
        Select
    }
}
