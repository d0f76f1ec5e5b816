/*
 * Merges rules into instance rules. Each operation comes in a synchronous form and a
 * Task-returning form.
 */
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Assemble.Domain.Interfaces
{
    public interface IMergeInstances
    {
        /// <summary>
        /// The bulk merge combines existing instance rules with new rules for a model version under
        /// a RuleAction. It uses a caller-supplied function that turns filter rules into filter
        /// rules against a column catalog.
        /// </summary>
        IEnumerable<InstanceRule> MergeInstanceRules(ModelVersion version, IEnumerable<InstanceRule> existingRules, IEnumerable<Rule> newRules, Func<IEnumerable<FilterRule>, IModelVersionColumnCatalog, IEnumerable<FilterRule>> filterRuleConverter, RuleAction action);
        Task<IEnumerable<InstanceRule>> MergeInstanceRulesAsync(ModelVersion version, IEnumerable<InstanceRule> existingRules, IEnumerable<Rule> newRules, Func<IEnumerable<FilterRule>, IModelVersionColumnCatalog, IEnumerable<FilterRule>> filterRuleConverter, RuleAction action);
        InstanceRule MergeInstanceRule(InstanceRule instanceRule);
        Task<InstanceRule> MergeInstanceRuleAsync(InstanceRule instanceRule);

        /// <summary>
        /// Merges a single instance rule with a set of conditions. The add flag defaults to true,
        /// and the async overload below has the same default.
        /// </summary>
        InstanceRule MergeInstanceRule(InstanceRule rule, IEnumerable<Condition> conditions, bool add = true);
        Task<InstanceRule> MergeInstanceRuleAsync(InstanceRule rule, IEnumerable<Condition> conditions, bool add = true);
    }
}
