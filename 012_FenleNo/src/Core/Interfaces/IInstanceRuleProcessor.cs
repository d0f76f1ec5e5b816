/*
 * Contract for turning property rules into instance rules and for processing incoming versioned
 * rules against a domain rule set for a given action, with synchronous and asynchronous forms of
 * the main operations.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Assemble.Domain.BusinessObjects;

namespace FenleNo.Core.Interfaces;

public interface IInstanceRuleProcessor
{
    IEnumerable<Rule> Process(RuleSet domainSet, IReadOnlyCollection<VersionedRule> incoming, RuleAction action);

    Task<IEnumerable<Rule>> ProcessAsync(RuleSet domainSet, IReadOnlyCollection<VersionedRule> incoming, RuleAction action);

    RuleSet ConvertPropertyRulesToInstanceRules(RuleSet ruleSet);

    Task<RuleSet> ConvertPropertyRulesToInstanceRulesAsync(RuleSet ruleSet);

    void AppendInstanceSetAsConstraint(VersionedRule propertyRule, InstanceRule instanceRule);
}
