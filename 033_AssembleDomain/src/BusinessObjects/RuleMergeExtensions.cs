/*
 * Extension methods that pair two rules in a RuleMatch and read their set relationship from it.
 */
using Assemble.Domain.BusinessObjects.Sets;

namespace Assemble.Domain.BusinessObjects;
public static class RuleMergeExtensions
{
    public static RuleMatch GetMatch(this Rule firstRule, Rule secondRule)
    {
        return new RuleMatch(firstRule, secondRule);
    }
    public static SetRelationship GetRelationship(this Rule firstRule, Rule secondRule)
    {
        // A new match is built on each call.
        return firstRule.GetMatch(secondRule).Relationship;
    }
}
