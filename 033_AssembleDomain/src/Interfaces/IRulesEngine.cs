/*
 * Merges a sequence of rules into a rule set; the action defaults to RuleAction.Unknown.
 */
using Assemble.Domain.BusinessObjects;
using System.Collections.Generic;

namespace Assemble.Domain.Interfaces
{
    public interface IRulesEngine
    {
        void Merge(RuleSet set, IEnumerable<Rule> rules, RuleAction action = RuleAction.Unknown);
    }
}
