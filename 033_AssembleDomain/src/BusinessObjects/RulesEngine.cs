/*
 * Merges incoming rules into an existing RuleSet by changing its Rules list in place. Merge picks
 * a per-rule strategy from the RuleAction, and TakeAction feeds each rule to it. Merge-disabled
 * rules are appended directly, exact duplicates are skipped, and all other rules are inverted for
 * negative operators first. Strategies call Include or Exclude, which find existing rules with the
 * same target and property, use Rule.GetMatch to apply the overlaps, and return (any applied,
 * excluded-candidate count, included-candidate count). The necessity checks then decide whether
 * the new rule itself still needs to be appended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assemble.Domain.BusinessObjects.Sets;
using Assemble.Domain.Interfaces;

namespace Assemble.Domain.BusinessObjects
{
    public class RulesEngine : IRulesEngine
    {
        public void Merge(RuleSet set, params Rule[] rules)
        {
            // The params overload always uses automatic mode.
            Merge(set, rules, RuleAction.Unknown);
        }
        
        public void Merge(RuleSet set, IEnumerable<Rule> newRules, RuleAction action = RuleAction.Unknown)
        {
            switch (action)
            {
                case RuleAction.ShowOnly:
                    TakeAction(set, newRules, ShowOnly);
                    break;
                case RuleAction.HideAll:
                    TakeAction(set, newRules, HideAll);
                    break;
                case RuleAction.HideSelected:
                    TakeAction(set, newRules, ExcludeSelected);
                    break;
                case RuleAction.UnhideSelected:
                    TakeAction(set, newRules, IncludeSelected);
                    break;
                case RuleAction.HideOthersSelected:
                    // Every existing rule for each incoming target is dropped first,
                    // merge-disabled ones included; rules for other targets are kept. Example: the
                    // set has rules for targets 1 and 2 and the new rules target 1, so only the
                    // target 2 rules remain.
                    foreach (var targetId in newRules.Select(nr => nr.TargetId).Distinct())
                    {
                        set.Rules.RemoveAll(r => r.TargetId == targetId);
                    }
                    TakeAction(set, newRules, ExcludeOthers);
                    break;

                //Auto
                case RuleAction.Unknown:
                    // Auto mode sorts rules by shape. Excluded rules with negative operators are
                    // handled as hide-others, other excluded rules as hide-selected, and
                    // non-excluded rules as unhide-selected, in that order.
                    var hideOthersRules = newRules.Where(r => r.IsExcluded && r.HasNegativeOperators());
                    foreach (var targetId in hideOthersRules.Select(nr => nr.TargetId).Distinct())
                    {
                        set.Rules.RemoveAll(r => r.TargetId == targetId);
                    }
                    TakeAction(set, hideOthersRules, ExcludeOthers);
                    TakeAction(set, newRules.Where(r => r.IsExcluded && !r.HasNegativeOperators()), ExcludeSelected);
                    TakeAction(set, newRules.Where(r => !r.IsExcluded), IncludeSelected);
                    break;

                default:
                    // Any other enum value is rejected.
                    throw new ArgumentOutOfRangeException("action");
            }
        }

        private void TakeAction(RuleSet set, IEnumerable<Rule> newRules, Action<RuleSet, Rule> action)
        {
            foreach (var newRule in newRules)
            {
                // Merge-disabled rules skip all evaluation and are appended even if an equal rule
                // is already present.
                if (newRule.MergeDisabled) //If new rule disables merge, add it on
                {
                    set.Rules.Add(newRule);
                    continue;
                }
                // Equality is tested on the rule as received, before it is inverted.
                if (RuleAlreadyExistsInSet(set, newRule)) //If the rule is already there, no need to eval
                {
                    continue;
                }
                // Inversion has to happen before the strategy runs, just as the RuleSet
                // constructor does it.
                newRule.InvertForNegativeOperators();
                action(set, newRule);
            }
        }

        private void ExcludeOthers(RuleSet set, Rule newRule)
        {
            // Under HideOthersSelected the target's rules were already cleared, so the first rule
            // for a target finds no candidates in Include and is simply appended.
            IncludeSelected(set, newRule);
        }

        private void ExcludeSelected(RuleSet set, Rule newRule)
        {
            var result = Exclude(set, newRule);

            // && binds tighter than ||. The rule is added either when the set ended up empty with
            // no included candidates, or when no match applied and the hide is still judged
            // necessary.
            if (set.Rules.Count == 0 && result.Item3 == 0 || (!result.Item1 && IsExcludeRuleNecessary(set, newRule)))
            {
                set.Rules.Add(newRule);
            }
        }

        /// <summary>
        /// Hide all + show me selection
        /// </summary>
        /// <param name="set"></param>
        /// <param name="newRule"></param>
        private void HideAll(RuleSet set, Rule newRule)
        {
            // Exclude may already have appended the rule when it had no candidates. The check
            // below appends it again only if it is non-empty and no same-polarity rule fully
            // contains it.
            var result = Exclude(set, newRule);

            if (!newRule.IsEmpty() && !RuleAlreadyCovered(set, newRule))
            {
                set.Rules.Add(newRule);
            }
        }

        private Tuple<bool, int, int> Exclude(RuleSet set, Rule newRule)
        {
            // With no candidates the rule is appended as-is and reported as applied with zero
            // counts.
            var candidates = FindCandidateRules(set.Rules, newRule);
            if (!candidates.Any())
            {
                set.Rules.Add(newRule);
                return new Tuple<bool, int, int>(true, 0, 0);
            }
            var anyMatchApplied = false;
            var includeRuleMatches = FindCandidateRules(candidates, newRule, IsExistingIncluded);
            // Show rules are matched first, with the widest overlap (highest TotalConditionsMatch)
            // applied first.
            var ruleMatches = includeRuleMatches.Select(newRule.GetMatch).OrderByDescending(x => x.TotalConditionsMatch).ToList();
            foreach (var match in ruleMatches)
            {
                // Apply is written on the left so it runs even when the flag is already true.
                anyMatchApplied = match.Apply(set) || anyMatchApplied;
                // Empty rules are removed after each application so later matches do not work on
                // emptied rules.
                RemoveEmptyRules(set);
            }
            var matches = FindCandidateRules(candidates, newRule, IsExistingExcluded);
            foreach (var match in matches)
            {
                // Once any match has applied, || short-circuits and the remaining excluded matches
                // are not applied.
                anyMatchApplied = anyMatchApplied || newRule.GetMatch(match).Apply(set);
            }

            return new Tuple<bool, int, int>(anyMatchApplied, matches.Count, includeRuleMatches.Count);
        }

        /// <summary>
        /// clearMatches (used by ShowOnly) removes overlapping hide rules instead of applying the
        /// match against them.
        /// </summary>
        private Tuple<bool, int, int> Include(RuleSet set, Rule newRule, bool clearMatches = false)
        {
            var candidates = FindCandidateRules(set.Rules, newRule);
            if (!candidates.Any())
            {
                set.Rules.Add(newRule);
                return new Tuple<bool, int, int>(true, 0, 0);
            }
            var anyMatchApplied = false;
            var excludeRuleMatches = FindCandidateRules(candidates, newRule, IsExistingExcluded);
            // Hide rules are processed first, widest overlap first, followed by the existing show
            // rules.
            var ruleMatches = excludeRuleMatches.Select(newRule.GetMatch).OrderByDescending(x => x.TotalConditionsMatch).ToList();
            foreach (var match in ruleMatches)
            {

                switch (match.Relationship)
                {
                    case SetRelationship.PartiallyContains:
                        if (clearMatches)
                        {
                            set.Rules.Remove(match.SecondItem);
                        } else
                        {
                            anyMatchApplied = match.Apply(set) || anyMatchApplied;
                        }
                        break;
                    case SetRelationship.FullyContains:
                        if (clearMatches)
                        {
                            set.Rules.Remove(match.SecondItem);
                        } else
                        {
                            anyMatchApplied = match.Apply(set);
                        }
                        break;
                    default:
                        anyMatchApplied = match.Apply(set) || anyMatchApplied;
                        break;
                }
                RemoveEmptyRules(set);
            }
            var existingRuleMatches = FindCandidateRules(candidates, newRule, IsExistingIncluded);
            foreach (var match in existingRuleMatches)
            {
                var matchObject = newRule.GetMatch(match);

                // As in Exclude, matches are applied here only until one succeeds.
                anyMatchApplied = anyMatchApplied || matchObject.Apply(set);
            }
            // Item2 counts the hide candidates and Item3 the show candidates, the same order
            // Exclude uses.
            return new Tuple<bool, int, int>(anyMatchApplied, excludeRuleMatches.Count, existingRuleMatches.Count);
        }

        private void IncludeSelected(RuleSet set, Rule newRule)
        {
            var result = Include(set, newRule);

            if (result.Item1)
            {
                return;
            }
            // The rule is appended only if some show rule exists. Passing true means existing hide
            // rules are not considered when judging necessity here.
            if (set.Rules.Any(x => !x.IsExcluded) && IsIncludeRuleNecessary(set, newRule, true))
            {
                set.Rules.Add(newRule);
            }
        }

        /// <summary>
        /// SHOW ONLY, we need to hide everything else
        /// </summary>
        /// <param name="set"></param>
        /// <param name="newRule"></param>
        private void ShowOnly(RuleSet set, Rule newRule)
        {
            // Show-only clears overlapping hide rules rather than trimming them.
            var result = Include(set, newRule, true);

            if (result.Item1)
            {
                return;
            }
            if (IsIncludeRuleNecessary(set, newRule, true))
            {
                set.Rules.Add(newRule);
            }
        }

        private bool IsExcludeRuleNecessary(RuleSet set, Rule newRule)
        {
            var necessary = true;

            // Counts show rules across the whole set, whatever their target or property.
            var showRulesCount = set.Rules.Count(x => !x.IsExcluded);
            var includeRules = FindCandidateRules(set.Rules, newRule, IsExistingIncluded);
            // The hide adds nothing when the only show rules in the set are for this target and
            // property and none of them overlaps it. Example: the set shows only {A}, a new hide
            // {B} does not touch A, so the hide is not needed.
            if (includeRules.Any() && includeRules.All(ir => ir.GetRelationship(newRule) == SetRelationship.NotContaining) && includeRules.Count == showRulesCount)
            {
                necessary = false;
            }

            var excludeRules = FindCandidateRules(set.Rules, newRule, IsExistingExcluded);
            // The hide is also redundant when an existing hide rule fully contains it.
            if (excludeRules.Any(ir => ir.GetRelationship(newRule) == SetRelationship.FullyContains))
            {
                necessary = false;
            }

            return necessary;
        }

        private bool IsIncludeRuleNecessary(RuleSet set, Rule newRule, bool isShowOnly)
        {
            var includeRules = FindCandidateRules(set.Rules, newRule, IsExistingIncluded);
            var excludeRules = FindCandidateRules(set.Rules, newRule, IsExistingExcluded);
            if (includeRules.Any(x => x.GetRelationship(newRule) == SetRelationship.FullyContains)) //If there is a showing rule that fully contains this one, dont bother showing
            {
                return false;
            }
            // Skipped in show-only mode because ShowOnly overrides existing hides.
            if (!isShowOnly && excludeRules.Any(x => x.GetRelationship(newRule) == SetRelationship.FullyContains)) //If theres a hide rule which hides this rule, hide it
            {
                return false;
            }
            return true;
        }

        private static bool IsExistingExcluded(Rule existing, Rule newRule)
        {
            return existing.IsExcluded == true;
        }

        private static bool IsExistingIncluded(Rule existing, Rule newRule)
        {
            return !existing.IsExcluded;
        }

        private List<Rule> FindCandidateRules(List<Rule> existingRules, Rule newRule, Func<Rule, Rule, bool> criteria = null)
        {
            // A candidate has the same target, is merge-enabled and has the same property;
            // criteria, when given, filters further on the existing rule's polarity.
            return existingRules.Where(existing => existing.TargetId == newRule.TargetId
                && existing.MergeDisabled == false && existing.Property == newRule.Property
                && (criteria == null || criteria(existing, newRule))).ToList();
        }

        private void RemoveEmptyRules(RuleSet set)
        {
            // A rule counts as empty when it has no conditions or when any of its constraints has
            // none. ToList takes a snapshot so removing from the list does not disturb the
            // enumeration.
            foreach (var rule in set.Rules.Where(r => r.Conditions.Count == 0 || r.Constraints.Any(c => c.Conditions.Count == 0)).ToList())
            {
                set.Rules.Remove(rule);
            }
        }

        private bool RuleAlreadyCovered(RuleSet set, Rule newRule)
        {
            // Same target, property and polarity, with full containment; merge-disabled rules
            // count too.
            return set.Rules.Any(rule => rule.TargetId == newRule.TargetId && rule.Property == newRule.Property && rule.IsExcluded == newRule.IsExcluded && rule.GetRelationship(newRule) == SetRelationship.FullyContains);
        }

        private bool RuleAlreadyExistsInSet(RuleSet set, Rule newRule)
        {
            // Searches the whole set using Rule.Equals, across every target.
            return set.Rules.Any(newRule.Equals);
        }
    }
}
