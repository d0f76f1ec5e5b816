/*
 * Holds an ordered list of rules and applies negative-operator inversion to each one when the set
 * is constructed. Equality compares the rules position by position. Instance-set rules can be
 * filtered out or removed for one target, and SourceId "all" rules can be pruned together with the
 * model versions they point at. All changes are made in place on the Rules list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assemble.Domain.BusinessObjects.Sets;
using Assemble.Domain.Entities;
using Newtonsoft.Json;

namespace Assemble.Domain.BusinessObjects
{
    public class RuleSet
    {
        public RuleSet(params Rule[] rules)
        {
            //note, we need to account for negative operators BEFORE performing the merge operations
            Rules = rules.Select(r =>
            {
                r.InvertForNegativeOperators();
                return r;
            }).ToList();
        }
        public RuleSet()
        {
            Rules = new List<Rule>();
        }

        public override bool Equals(object obj)
        {
            var other = obj as RuleSet;
            // Anything that is not a RuleSet, including null, falls back to reference equality.
            return other != null ? RulesAreEqual(other.Rules) : base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return Rules == null ? 0 : Rules.GetHashCode();
        }

        private bool RulesAreEqual(List<Rule> rules)
        {
            if (rules.Count != Rules.Count) return false;
            // Order matters: [A, B] and [B, A] are equal only if A equals B.
            for (var i = 0; i < Rules.Count; ++i) if (!rules[i].Equals(Rules[i])) return false;
            return true;
        }

        public List<Rule> Rules { get; set; }
        [JsonIgnore]
        public IEnumerable<Rule> InstanceRules => Rules.Where(InstanceRuleCriteria);
        [JsonIgnore]
        public Func<Rule, bool> InstanceRuleCriteria => r => r.Property == InstanceRule.InstanceSetProperty && (!r.Constraints.Any() || r.Constraints.All(c => c.Property == InstanceRule.InstanceSetProperty));

        public void RemoveInstanceRules(int targetId)
        {
            Rules.RemoveAll(r => r.TargetId == targetId && InstanceRuleCriteria(r));
        }

        [JsonIgnore]
        public Func<Rule, bool> IgnoredRulesPredicate => r => r.MergeDisabled && r.TargetId == null;

        public void RemoveSourceIdAllConditions(List<ModelVersion> modelVersions)
        {
            // The target ids are taken from SourceId rules that contain an "all" condition,
            // and those rules are removed. Model versions for all those targets are then
            // dropped from the passed list.
            var sourceIdRulesSelectingAll = Rules.Where(rule => rule.Property == "SourceId" && rule.Conditions.Any(c => c.Value == "all"));
            // ToList captures the targets before RemoveAll runs; a lazy query would be evaluated
            // after removal and find nothing.
            var modelIdsToHide = sourceIdRulesSelectingAll.Select(rule => rule.TargetId).ToList();
            Rules.RemoveAll(rule => rule.Property == "SourceId" && rule.Conditions.Any(c => c.Value == "all"));
            modelVersions.RemoveAll(version => modelIdsToHide.Contains(version.ModelId));
        }

        public override string ToString()
        {
            // Each rule is written with its own ToString on a separate CRLF line.
            return Rules.Count == 0 ? "<EMPTY>" : string.Join("\r\n", Rules);
        }
    }
}
