/*
 * Turns incoming versioned rules into instance-set rules for a rule set. It merges them with the
 * set's stored instance rules and hide rules through the takeoff repository, and each path has a
 * synchronous and an asynchronous form. Process and ProcessAsync split on the action. Selection
 * actions merge per target, or for UnhideSelected rewrite existing hide rules, and then drop the
 * stored instance rules of the incoming targets. Other actions first consolidate instance-set
 * constraints on property rules, then merge instance-set rules and append the mapped incoming
 * rules the set does not take as instance rules. Every merge looks up its model version through
 * the version service and stamps that version id on the results, and the RuleSet passed in is
 * changed in place as well as read.
 */
using Assemble.Data.Interfaces;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Public.Logging;
using FenleNo.Core.Interfaces;
using FenleNo.Interfaces;
using AutoMapper;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FenleNo.InstanceSet
{
    /// <summary>
    /// Holds only injected services and a converter delegate. Every working collection is local to
    /// a single call, while the RuleSet arguments passed in are modified directly.
    /// </summary>
    public class InstanceRuleProcessor : IInstanceRuleProcessor
    {
        /// <summary>
        /// Used only by ValidateVersionedRuleAndGetValues, to log version groups that are skipped.
        /// </summary>
        private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

        private readonly IModelRepository _modelRepository;
        private readonly IModelVersionService _versionService;
        private readonly ITakeoffRepository _takeoffRepository;
        /// <summary>
        /// Bound once from the unit service and handed to every repository merge and intersection
        /// call; this class never invokes it itself.
        /// </summary>
        private readonly Func<IEnumerable<Domain.Entities.Takeoff.FilterRule>, Domain.Interfaces.IModelVersionColumnCatalog, IList<Domain.Entities.Takeoff.FilterRule>> _unitConverter;

        public InstanceRuleProcessor(IModelRepository modelRepository, IModelVersionService versionService, ITakeoffRepository takeoffRepository, IUnitService unitService)
        {
            _modelRepository = modelRepository;
            _versionService = versionService;
            _takeoffRepository = takeoffRepository;
            // The method group conversion captures the unitService instance, so the delegate keeps
            // using that service after construction.
            _unitConverter = unitService.UpdateFilterConversionFromReference;
        }

        #region Interface Methods

        #region Process

        /// <summary>
        /// Returns the rules that should replace the instance-set rules of the affected targets;
        /// the caller receives domainSet already modified by the removals and hide-rule rewrites
        /// made along the way.
        /// </summary>
        public IEnumerable<Rule> Process(RuleSet domainSet, IReadOnlyCollection<VersionedRule> incoming, RuleAction action)
        {
            var domainRules = new List<Rule>();
            // Taken before any removal, so the merges below still see the stored instance rules
            // after RemoveInstanceRules or RemoveInstanceRules(targetId) has taken them out of the
            // set.
            var existingInstanceRules = GetExistingInstanceRules(domainSet);

            if (action.IsSelectionAction())
            {
                // UnhideSelected edits hide rules inside domainSet and appends to domainRules
                // itself; every other selection action is a plain merge against the snapshot.
                if (action == RuleAction.UnhideSelected)
                {
                    UnhideSelected(domainSet, incoming, action, existingInstanceRules, domainRules);
                }
                else
                {
                    // All existing rules are passed, and MergeInstanceRules carries over unchanged
                    // the rules of targets that the incoming rules do not touch.
                    var merged = MergeInstanceRules(existingInstanceRules, incoming, action);
                    domainRules.AddRange(merged);
                }

                // Runs after the merge. The replacements for these targets are now in domainRules,
                // so the stored copies are removed to keep the two from coexisting.
                RemoveInstanceRules(domainSet, incoming);
            }
            else
            {
                // Copies the list but not the rules. Consolidation changes the Constraints of the
                // rule objects themselves, and HideAllRules later maps those same changed objects
                // from incoming.
                var processing = new List<VersionedRule>(incoming);
                PreProcessConstraints(processing);

                // Runs after consolidation, so only the rules that were already instance-set rules
                // are picked up here; property rules keep their consolidated constraints and reach
                // the result through HideAllRules.
                var incomingInstanceRules = GetPreProcessedMerge(processing);

                domainRules.AddRange(MergeWithExistingRules(incomingInstanceRules, domainSet, existingInstanceRules, action));

                // Receives the original incoming collection. It holds the same, now consolidated,
                // rule objects as processing.
                HideAllRules(domainSet, incoming, domainRules);
            }

            return domainRules;
        }

        /// <summary>
        /// Same steps as Process. Each repository call is awaited in turn, so the order of
        /// mutations on domainSet matches the synchronous path.
        /// </summary>
        public async Task<IEnumerable<Rule>> ProcessAsync(RuleSet domainSet, IReadOnlyCollection<VersionedRule> incoming, RuleAction action)
        {
            var domainRules = new List<Rule>();
            var existingInstanceRules = GetExistingInstanceRules(domainSet);

            if (action.IsSelectionAction())
            {
                if (action == RuleAction.UnhideSelected)
                {
                    await UnhideSelectedAsync(domainSet, incoming, action, existingInstanceRules, domainRules);
                }
                else
                {
                    var merged = await MergeInstanceRulesAsync(existingInstanceRules, incoming, action);
                    domainRules.AddRange(merged);
                }

                RemoveInstanceRules(domainSet, incoming);
            }
            else
            {
                var processing = new List<VersionedRule>(incoming);
                await PreProcessConstraintsAsync(processing);

                var incomingInstanceRules = GetPreProcessedMerge(processing);

                domainRules.AddRange(await MergeWithExistingRulesAsync(incomingInstanceRules, domainSet, existingInstanceRules, action));

                HideAllRules(domainSet, incoming, domainRules);
            }

            return domainRules;
        }

        /// <summary>
        /// Entries that are already InstanceRule are reused as the same objects. Any other rule in
        /// InstanceRules is wrapped with the InstanceRule(Rule) constructor, so the merges work on
        /// one uniform type.
        /// </summary>
        private List<InstanceRule> GetExistingInstanceRules(RuleSet domainSet)
        {
            var instanceRules = domainSet.InstanceRules.Select(r =>
            {
                var ir = r as InstanceRule;
                return ir == null ? new InstanceRule(r) : ir;
            }).ToList();
            return instanceRules;
        }

        private void RemoveInstanceRules(RuleSet domainSet, IReadOnlyCollection<VersionedRule> incoming)
        {
            // Rules without a TargetId are skipped, and Distinct removes each target once;
            // incoming targets 5, 5 and 7 cause two removals, for 5 and for 7.
            foreach (var id in incoming.Where(r => r.TargetId.HasValue).Select(r => r.TargetId.Value).Distinct())
            {
                domainSet.RemoveInstanceRules(id);
            }
        }

        private List<InstanceRule> GetPreProcessedMerge(List<VersionedRule> processing)
        {
            // Keeps instance-set rules whose constraints are either absent or all on the
            // instance-set property. A rule carrying any constraint on another property is left
            // out here.
            var instanceRules = processing.Where(r => r.Property == InstanceRule.InstanceSetProperty && (!r.Constraints.Any() || r.Constraints.All(c => c.Property == InstanceRule.InstanceSetProperty))).ToList();
            return instanceRules.Select(r => new InstanceRule(r)).ToList();
        }

        private void HideAllRules(RuleSet domainSet, IReadOnlyCollection<VersionedRule> incoming, List<Rule> domainRules)
        {
            // Every incoming rule is mapped to a plain Rule, and those that
            // domainSet.InstanceRuleCriteria accepts are left out.
            domainRules.AddRange(incoming.Select(MapToRule).Where(x => !domainSet.InstanceRuleCriteria(x)));
        }

        /// <summary>
        /// Folds the conditioned instance-set constraints of a rule into at most one instance-set
        /// constraint and returns the same rule object, changed in place. Constraints are grouped
        /// by their exclusion flag. A group holding a guid-reference condition becomes a repository
        /// instance rule built from that guid. Other groups wait in exclusionDictionary and are
        /// merged into that rule afterwards, or, if there is none, into a rule first built from the
        /// first waiting group.
        /// </summary>
        public VersionedRule ConsolidateRule(VersionedRule rule)
        {
            // With no TargetId on the rule, targetId is 0; the creation calls below still pass
            // rule.TargetId itself.
            var (hasInstanceSetConstraint, targetId, currentInstance, instanceConstraints, exclusionDictionary, instanceConstraintsLookUp) = InitializeConsolidateRuleVariables(rule);

            if (hasInstanceSetConstraint)
            {
                // The lookup is keyed by IsExcluded, so it holds at most two groups: false for
                // included and true for excluded constraints.
                foreach (var group in instanceConstraintsLookUp)
                {
                    var (conditions, guidReferenceCondition, totalCount) = InitializeConsolidateRuleLoopVariables(group);

                    if (guidReferenceCondition != null)
                    {
                        // totalCount is the sum of the group's constraint counts; two excluded
                        // constraints with Count 3 and 4 give a rule created with count 7.
                        var referenceInstanceRule = _takeoffRepository.CreateInstanceRule(guidReferenceCondition.AsGuid(), totalCount, targetId, rule.VersionId, group.Key);
                        // The guid-reference condition is used only to create the rule, so only
                        // the group's other conditions are merged into it, with the match flag
                        // set.
                        referenceInstanceRule = _takeoffRepository.MergeInstanceRule(referenceInstanceRule, conditions.Where(c => !c.IsGuidReference()), true);
                        currentInstance = referenceInstanceRule;
                    }
                    else
                    {
                        // Lookup keys are unique, so each flag is added at most once and Add
                        // cannot meet a duplicate key.
                        exclusionDictionary.Add(group.Key, conditions);
                    }

                    // Drops this group's original constraints. Instance-set constraints with no
                    // conditions were never grouped and stay on the rule.
                    rule.Constraints.RemoveAll(c => c.Property == InstanceRule.InstanceSetProperty && c.IsExcluded == group.Key && c.Conditions.Any());
                }

                if (currentInstance != null)
                {
                    foreach (var item in exclusionDictionary)
                    {
                        // The flag passed tells the repository whether this group's exclusion
                        // matches that of the guid-based rule.
                        currentInstance = _takeoffRepository.MergeInstanceRule(currentInstance, item.Value, item.Key == currentInstance.IsExcluded);
                    }
                }
                else
                {
                    foreach (var kvp in exclusionDictionary)
                    {
                        // Only the first entry that yields a rule creates it. If
                        // TryMergeInstanceRules fails for that entry, the next entry tries again.
                        if (currentInstance == null)
                        {
                            var instanceRule = _takeoffRepository.CreateInstanceRule(kvp.Value.ToList(), rule.TargetId, rule.VersionId, kvp.Key);
                            // Starts from no existing rules; an excluded group is run as
                            // ExcludingSelect and an included group as Select.
                            if (TryMergeInstanceRules(rule.VersionId, new InstanceRule[] { }, new[] { instanceRule }, kvp.Key ? RuleAction.ExcludingSelect : RuleAction.Select, out var result))
                            {
                                currentInstance = result.FirstOrDefault();
                            }
                        }

                        if (currentInstance != null)
                        {
                            // Also runs for the entry that just created the rule, merging its
                            // conditions in once more with the match flag computed against the new
                            // rule.
                            currentInstance = _takeoffRepository.MergeInstanceRule(currentInstance, kvp.Value, kvp.Key == currentInstance.IsExcluded);
                        }
                    }
                }

                if (currentInstance != null)
                {
                    // If no rule could be built, the rule ends with its conditioned instance-set
                    // constraints removed and nothing added in their place.
                    rule.Constraints.Add(currentInstance.AsConstraint());
                }
            }

            return rule;
        }

        /// <summary>
        /// Same algorithm as ConsolidateRule, with withGuid in the role of currentInstance and the
        /// repository merges awaited one at a time.
        /// </summary>
        public async Task<VersionedRule> ConsolidateRuleAsync(VersionedRule rule)
        {
            var (hasInstanceSetConstraint, targetId, withGuid, instanceConstraints, exclusionDictionary, instanceConstraintsLookUp) = InitializeConsolidateRuleVariables(rule);

            if (hasInstanceSetConstraint)
            {
                foreach (var group in instanceConstraintsLookUp)
                {
                    var (conditions, guidReferenceCondition, totalCount) = InitializeConsolidateRuleLoopVariables(group);

                    if (guidReferenceCondition != null)
                    {
                        var referenceInstanceRule = _takeoffRepository.CreateInstanceRule(guidReferenceCondition.AsGuid(), totalCount, targetId, rule.VersionId, group.Key);
                        var mergedReferenceInstanceRule = await _takeoffRepository.MergeInstanceRuleAsync(referenceInstanceRule, conditions.Where(c => !c.IsGuidReference()), true);
                        referenceInstanceRule = mergedReferenceInstanceRule;
                        withGuid = referenceInstanceRule;
                    }
                    else
                    {
                        exclusionDictionary.Add(group.Key, conditions);
                    }

                    rule.Constraints.RemoveAll(c => c.Property == InstanceRule.InstanceSetProperty && c.IsExcluded == group.Key && c.Conditions.Any());
                }

                if (withGuid != null)
                {
                    foreach (var kvp in exclusionDictionary)
                    {
                        withGuid = await _takeoffRepository.MergeInstanceRuleAsync(withGuid, kvp.Value, kvp.Key == withGuid.IsExcluded);
                    }
                }
                else
                {
                    foreach (var kvp in exclusionDictionary)
                    {
                        if (withGuid == null)
                        {
                            var instanceRule = _takeoffRepository.CreateInstanceRule(kvp.Value.ToList(), rule.TargetId, rule.VersionId, kvp.Key);
                            (bool actionResult, IEnumerable<InstanceRule> result) = await TryMergeInstanceRulesAsync(rule.VersionId, new InstanceRule[] { }, new[] { instanceRule }, kvp.Key ? RuleAction.ExcludingSelect : RuleAction.Select);
                            if (actionResult)
                            {
                                withGuid = result.FirstOrDefault();
                            }
                        }
                        
                        if (withGuid != null)
                        {
                            withGuid = await _takeoffRepository.MergeInstanceRuleAsync(withGuid, kvp.Value, kvp.Key == withGuid.IsExcluded);
                        }
                    }
                }

                if (withGuid != null)
                {
                    rule.Constraints.Add(withGuid.AsConstraint());
                }
            }

            return rule;
        }

        /// <summary>
        /// When the rule has no conditioned instance-set constraint, the dictionary and lookup come
        /// back null. Callers only touch them when hasInstanceSetConstraint is true.
        /// </summary>
        private (bool hasInstanceSetConstraint, int targetId, InstanceRule? currentInstance, List<Constraint> instanceConstraints, Dictionary<bool, IEnumerable<Condition>?> exclusionDictionary, ILookup<bool, Constraint>? instanceConstraintsLookUp) InitializeConsolidateRuleVariables(VersionedRule rule)
        {
            var instanceConstraints = rule.Constraints.Where(c => c.Property == InstanceRule.InstanceSetProperty && c.Conditions.Any()).ToList();
            var hasInstanceSetConstraint = instanceConstraints.Any();

            if (hasInstanceSetConstraint)
            {
                var exclusionDictionary = new Dictionary<bool, IEnumerable<Condition>?>();
                int targetId = rule.TargetId.GetValueOrDefault();
                InstanceRule? currentInstance = null;
                var instanceConstraintsLookUp = instanceConstraints.ToLookup(c => c.IsExcluded, c => c);
                return (hasInstanceSetConstraint, targetId, currentInstance, instanceConstraints, exclusionDictionary, instanceConstraintsLookUp);
            }

            return (hasInstanceSetConstraint, 0, null, instanceConstraints, null, null);
        }

        /// <summary>
        /// Flattens the conditions of every constraint in the group, picks the first guid-reference
        /// condition if there is one, and sums the group's Count values.
        /// </summary>
        private (List<Condition> conditions, Condition? guidReferenceCondition, int totalCount) InitializeConsolidateRuleLoopVariables(IGrouping<bool, Constraint> group)
        {
            var conditions = group.SelectMany(g => g.Conditions).ToList();
            var guidReferenceCondition = conditions.FirstOrDefault(c => c.IsGuidReference());
            var totalCount = group.Sum(g => g.Count);

            return (conditions, guidReferenceCondition, totalCount);
        }

        /// <summary>
        /// Splits incoming instance rules by target. Rules with a non-empty Guid are merged one by
        /// one in the repository. Rules without one have their conditions pooled by target and
        /// exclusion flag. A target with guid-based rules gets the pooled conditions merged into
        /// each of them; any other target goes through a single merge of the whole incoming list.
        /// </summary>
        public List<Domain.BusinessObjects.Rule> MergeWithExistingRules(List<InstanceRule> incomingInstanceRules, RuleSet domainSet, List<InstanceRule> existingInstanceRules, RuleAction action)
        {
            var domainRules = new List<Domain.BusinessObjects.Rule>();

            var modified = new Dictionary<int, List<InstanceRule>>();
            var newInstances = new Dictionary<int, Dictionary<bool, List<Condition>>>();
            var targetIds = new HashSet<int>();

            foreach (var ir in incomingInstanceRules)
            {
                // Rules without a TargetId are handled under target 0.
                var targetId = ir.TargetId.GetValueOrDefault();
                targetIds.Add(targetId);

                if (ir.Guid != Guid.Empty)
                {
                    var merged = _takeoffRepository.MergeInstanceRule(ir);
                    // The target enters modified even if every merge result is null or has zero
                    // count. That sends it down the first branch below with nothing to add, rather
                    // than to the whole-list merge.
                    if (!modified.TryGetValue(targetId, out var forModel))
                    {
                        forModel = new List<InstanceRule>();
                        modified[targetId] = forModel;
                    }
                    if (merged != null && merged.Count != 0)
                    {
                        forModel.Add(merged);
                    }
                }
                else
                {
                    if (!newInstances.TryGetValue(targetId, out var forModel))
                    {
                        forModel = new Dictionary<bool, List<Condition>>();
                        newInstances[targetId] = forModel;
                    }

                    if (!forModel.ContainsKey(ir.IsExcluded))
                    {
                        forModel[ir.IsExcluded] = new List<Condition>();
                    }

                    // Example: for target 5, an included rule with [a] and an excluded rule with
                    // [b, c] give newInstances[5] = {false: [a], true: [b, c]}.
                    forModel[ir.IsExcluded].AddRange(ir.Conditions);
                }
            }

            var wholeListMerged = false;
            foreach (var targetId in targetIds)
            {
                // A target that has only guid-based rules gets empty pools, so its merges below
                // add no conditions.
                var forModelByExclusion = newInstances.ContainsKey(targetId) ? newInstances[targetId] : new Dictionary<bool, List<Condition>>();
                var included = forModelByExclusion.ContainsKey(false) ? forModelByExclusion[false] : new List<Condition>();
                var excluded = forModelByExclusion.ContainsKey(true) ? forModelByExclusion[true] : new List<Condition>();

                if (modified.TryGetValue(targetId, out var instances))
                {
                    // Select is lazy: these repository merges run when AddRange enumerates on the
                    // next line. Each rule first takes the pool matching its own flag, with the
                    // match flag set, then the opposite pool with the default flag.
                    var forSelected = instances.Select(x => _takeoffRepository.MergeInstanceRule(x, x.IsExcluded ? excluded : included, true));
                    domainRules.AddRange(forSelected.Select(x => _takeoffRepository.MergeInstanceRule(x, x.IsExcluded ? included : excluded)));
                }
                else
                {
                    // The whole incoming list is passed, not only this target's rules, so the
                    // merge runs only for the first target without a stored set.
                    if (!wholeListMerged && action == RuleAction.Select)
                    {
                        UnhideSelected(domainSet, incomingInstanceRules, action, existingInstanceRules, domainRules);
                    }
                    else if (!wholeListMerged)
                    {
                        domainRules.AddRange(MergeInstanceRules(existingInstanceRules, incomingInstanceRules, action));
                    }
                    wholeListMerged = true;

                    // Runs for every target without a guid-based rule, including those that come
                    // after the whole-list merge.
                    domainSet.RemoveInstanceRules(targetId);
                }
            }

            return domainRules;
        }

        /// <summary>
        /// Same partitioning and merging as MergeWithExistingRules. For a target with guid-based
        /// rules, its repository merges run concurrently through Task.WhenAll, and the results keep
        /// input order.
        /// </summary>
        public async Task<List<Domain.BusinessObjects.Rule>> MergeWithExistingRulesAsync(List<InstanceRule> incomingInstanceRules, RuleSet domainSet, List<InstanceRule> existingInstanceRules, RuleAction action)
        {
            var domainRules = new List<Domain.BusinessObjects.Rule>();

            var modified = new Dictionary<int, List<InstanceRule>>();
            var newInstances = new Dictionary<int, Dictionary<bool, List<Condition>>>();
            var targetIds = new HashSet<int>();

            foreach (var ir in incomingInstanceRules)
            {
                var targetId = ir.TargetId.GetValueOrDefault();
                targetIds.Add(targetId);

                if (ir.Guid != Guid.Empty)
                {
                    var merged = await _takeoffRepository.MergeInstanceRuleAsync(ir);
                    if (!modified.TryGetValue(targetId, out var forModel))
                    {
                        forModel = new List<InstanceRule>();
                        modified[targetId] = forModel;
                    }
                    if (merged != null && merged.Count != 0)
                    {
                        forModel.Add(merged);
                    }
                }
                else
                {
                    if (!newInstances.TryGetValue(targetId, out var forModel))
                    {
                        forModel = new Dictionary<bool, List<Condition>>();
                        newInstances[targetId] = forModel;
                    }

                    if (!forModel.ContainsKey(ir.IsExcluded))
                    {
                        forModel[ir.IsExcluded] = new List<Condition>();
                    }

                    forModel[ir.IsExcluded].AddRange(ir.Conditions);
                }
            }

            var wholeListMerged = false;
            foreach (var targetId in targetIds)
            {
                var forModelByExclusion = newInstances.ContainsKey(targetId) ? newInstances[targetId] : new Dictionary<bool, List<Condition>>();
                var included = forModelByExclusion.ContainsKey(false) ? forModelByExclusion[false] : new List<Condition>();
                var excluded = forModelByExclusion.ContainsKey(true) ? forModelByExclusion[true] : new List<Condition>();
                if (modified.TryGetValue(targetId, out var instances))
                {
                    // The second WhenAll waits on this one, so each rule still gets its same-flag
                    // pool before its opposite-flag pool.
                    var forSelected = await Task.WhenAll(instances.Select(async x => await _takeoffRepository.MergeInstanceRuleAsync(x, x.IsExcluded ? excluded : included, true)));
                    domainRules.AddRange(await Task.WhenAll(forSelected.Select(async x => await _takeoffRepository.MergeInstanceRuleAsync(x, x.IsExcluded ? included : excluded))));
                }
                else
                {
                    if (!wholeListMerged && action == RuleAction.Select)
                    {
                        await UnhideSelectedAsync(domainSet, incomingInstanceRules, action, existingInstanceRules, domainRules);
                    }
                    else if (!wholeListMerged)
                    {
                        var merged = await MergeInstanceRulesAsync(existingInstanceRules, incomingInstanceRules, action);
                        domainRules.AddRange(merged);
                    }
                    wholeListMerged = true;

                    domainSet.RemoveInstanceRules(targetId);
                }
            }

            return domainRules;
        }

        /// <summary>
        /// ConsolidateRule changes each rule in place, so its return value is not needed here.
        /// </summary>
        private void PreProcessConstraints(IEnumerable<VersionedRule> processing)
        {
            var preInstanceMerges = GetPreInstanceMerges(processing);
            foreach (var instanceMerge in preInstanceMerges)
            {
                ConsolidateRule(instanceMerge);
            }
        }

        private async Task PreProcessConstraintsAsync(IEnumerable<VersionedRule> processing)
        {
            var preInstanceMerges = GetPreInstanceMerges(processing);
            foreach (var instanceMerge in preInstanceMerges)
            {
                await ConsolidateRuleAsync(instanceMerge);
            }
        }

        /// <summary>
        /// Picks property rules, those whose own Property is not the instance-set property, that
        /// carry at least one instance-set constraint.
        /// </summary>
        private List<VersionedRule> GetPreInstanceMerges(IEnumerable<VersionedRule> processing)
        {
            return processing.Where(r => r.Property != InstanceRule.InstanceSetProperty && r.Constraints.Any(x => x.Property == InstanceRule.InstanceSetProperty)).ToList();
        }
        #endregion

        #region Hide

        /// <summary>
        /// For each incoming target that has hide rules, every hide rule is rewritten in one of
        /// three ways: its instance-set constraints are re-merged, it is itself merged as an
        /// instance-set rule, or, for a property-based hide rule, it is intersected with the
        /// freshly merged selection. A target without hide rules just merges its own stored
        /// instance rules.
        /// </summary>
        private void UnhideSelected(RuleSet domainSet, IReadOnlyCollection<VersionedRule> incoming, RuleAction action, IReadOnlyCollection<InstanceRule> existingInstanceRules, List<Rule> domainRules)
        {
            (ILookup<int?, Rule> existingHideRules, ILookup<int?, VersionedRule> modelsAffected) = GetHideRulesAndModelAffectedLookups(domainSet, incoming);

            foreach (var model in modelsAffected)
            {
                if (existingHideRules.Contains(model.Key))
                {
                    foreach (var hideRule in existingHideRules[model.Key])
                    {
                        // newConstraints starts empty and collects one replacement for each
                        // instance-set constraint of the hide rule.
                        var (newConstraints, constraints) = GetConstraints(hideRule);

                        if (constraints.Any())
                        {
                            foreach (var constraint in constraints)
                            {
                                var baseInstanceRule = new InstanceRule(constraint, hideRule.TargetId);
                                // Only this target's rules are merged here, as in the other
                                // branches.
                                var newInstanceRule = MergeInstanceRule(baseInstanceRule, model.ToList(), action);
                                AddNewConstraints(newConstraints, newInstanceRule);
                            }

                            // constraints is a deferred query over hideRule.Constraints, so the
                            // list is changed only after the loop has finished reading it.
                            AddNewConstraintsAndRemoveOldOneInHideRule(hideRule, newConstraints);
                        }
                        else if (hideRule.Property == InstanceRule.InstanceSetProperty)
                        {
                            // The merged form goes into domainRules only when it is non-null with
                            // a non-zero count.
                            var mergedHideRule = MergeInstanceRule(new InstanceRule(hideRule), model.ToList(), action);
                            AddMergedHideRuleInDomainRules(mergedHideRule, domainRules);
                        }
                        else
                        {
                            // The target's version is taken from its first incoming rule.
                            var versionId = model.First().VersionId;
                            var preSelected = MergeInstanceRules(new InstanceRule[] { }, model, action);
                            // First requires the merge to yield at least one rule; an empty result
                            // throws InvalidOperationException.
                            var unhide = preSelected.First();

                            // Returns whether the hide rule can be deleted and outputs the
                            // instance rule to append, which may be null.
                            var deleteHideRule = Intersect(versionId, unhide, hideRule, out var calculatedHideRule);
                            RemoveHideRuleAndAppendInstanceSetsAsConstraints(hideRule, calculatedHideRule, versionId, deleteHideRule, domainSet);
                        }
                    }
                }
                else
                {
                    // Only the stored instance rules of this target are merged; rules of targets
                    // absent from incoming are not passed through here.
                    var applicable = existingInstanceRules.Where(x => x.TargetId == model.Key);
                    domainRules.AddRange(MergeInstanceRules(applicable, model, action));
                }
            }
        }

        private async Task UnhideSelectedAsync(RuleSet domainSet, IReadOnlyCollection<VersionedRule> incoming, RuleAction action, IReadOnlyCollection<InstanceRule> existingInstanceRules, List<Rule> domainRules)
        {
            (ILookup<int?, Rule> existingHideRules, ILookup<int?, VersionedRule> modelsAffected) = GetHideRulesAndModelAffectedLookups(domainSet, incoming);

            foreach (var model in modelsAffected)
            {
                if (existingHideRules.Contains(model.Key))
                {
                    foreach (var hideRule in existingHideRules[model.Key])
                    {
                        var (newConstraints, constraints) = GetConstraints(hideRule);

                        if (constraints.Any())
                        {
                            foreach (var constraint in constraints)
                            {
                                var baseInstanceRule = new InstanceRule(constraint, hideRule.TargetId);
                                var newInstanceRule = await MergeInstanceRuleAsync(baseInstanceRule, model.ToList(), action);
                                AddNewConstraints(newConstraints, newInstanceRule);
                            }

                            AddNewConstraintsAndRemoveOldOneInHideRule(hideRule, newConstraints);
                        }
                        else if (hideRule.Property == InstanceRule.InstanceSetProperty)
                        {
                            var mergedHideRule = await MergeInstanceRuleAsync(new InstanceRule(hideRule), model.ToList(), action);
                            AddMergedHideRuleInDomainRules(mergedHideRule, domainRules);
                        }
                        else
                        {
                            var versionId = model.First().VersionId;
                            var preSelected = await MergeInstanceRulesAsync(new InstanceRule[] { }, model, action);
                            var unhide = preSelected.First();

                            var intersection = await IntersectAsync(versionId, unhide, hideRule);

                            RemoveHideRuleAndAppendInstanceSetsAsConstraints(hideRule, intersection.ResultingRule, versionId, intersection.CanDeleteHideRule, domainSet);
                        }
                    }
                }
                else
                {
                    var applicable = existingInstanceRules.Where(x => x.TargetId == model.Key);
                    var merged = await MergeInstanceRulesAsync(applicable, model, action);
                    domainRules.AddRange(merged);
                }
            }
        }

        /// <summary>
        /// Hide rules are excluded rules whose merging is not disabled, keyed by TargetId, which
        /// may be null. Incoming rules without a TargetId take no part.
        /// </summary>
        private (ILookup<int?, Rule> existingHideRules, ILookup<int?, VersionedRule> modelsAffected) GetHideRulesAndModelAffectedLookups(RuleSet domainSet, IReadOnlyCollection<VersionedRule> incoming)
        {
            var existingHideRules = domainSet.Rules.Where(x => !x.MergeDisabled && x.IsExcluded).ToLookup(x => x.TargetId);
            var modelsAffected = incoming.Where(i => i.TargetId.HasValue).ToLookup(i => i.TargetId);

            return (existingHideRules, modelsAffected);
        }

        /// <summary>
        /// constraints is lazy and re-reads hideRule.Constraints each time it is enumerated.
        /// </summary>
        private (List<Constraint> newConstraints, IEnumerable<Constraint> constraints) GetConstraints(Domain.BusinessObjects.Rule hideRule)
        {
            var newConstraints = new List<Constraint>();
            var constraints = hideRule.Constraints.Where(x => x.Property == InstanceRule.InstanceSetProperty);

            return (newConstraints, constraints);
        }

        /// <summary>
        /// Copies property, property type, exclusion flag, conditions and Count from the merged
        /// rule into a new constraint.
        /// </summary>
        private void AddNewConstraints(List<Constraint> newConstraints, InstanceRule newSet)
        {
            newConstraints.Add(new Constraint(newSet.Property, newSet.PropertyType, newSet.IsExcluded, newSet.Conditions.ToArray())
            {
                Count = newSet.Count
            });
        }

        private void AddNewConstraintsAndRemoveOldOneInHideRule(Domain.BusinessObjects.Rule hideRule, List<Constraint> newConstraints)
        {
            // Removes all instance-set constraints, not just those with conditions, before adding
            // the replacements.
            hideRule.Constraints.RemoveAll(c => c.Property == InstanceRule.InstanceSetProperty);
            hideRule.Constraints.AddRange(newConstraints);
        }

        private void AddMergedHideRuleInDomainRules(InstanceRule mergedHideRule, List<Rule> domainRules)
        {
            if (mergedHideRule != null && mergedHideRule.Count != 0)
            {
                domainRules.Add(mergedHideRule);
            }
        }

        /// <summary>
        /// Deletion happens first and does not depend on whether an intersection rule exists.
        /// </summary>
        private void RemoveHideRuleAndAppendInstanceSetsAsConstraints(Domain.BusinessObjects.Rule hideRule, InstanceRule? instanceRule, int versionId, bool deleteHideRule, RuleSet domainSet)
        {
            if (deleteHideRule)
            {
                domainSet.Rules.Remove(hideRule);
            }

            if (instanceRule == null)
            {
                return;
            }

            // The constraint is added to the Constraints of the VersionedRule built from the hide
            // rule and the given version id.
            var unhideWithVersion = new VersionedRule(hideRule, versionId);
            AppendInstanceSetsAsConstraints(unhideWithVersion, instanceRule);
        }

        /// <summary>
        /// Throws ArgumentNullException when no model version is found for versionId; otherwise the
        /// repository decides the result and whether deletion is allowed.
        /// </summary>
        private bool Intersect(int versionId, InstanceRule instanceRule, Domain.BusinessObjects.Rule hideRule, out InstanceRule? result)
        {
            var version = _versionService.GetById(versionId).FirstOrDefault();
            if (version == null)
            {
                throw new ArgumentNullException(nameof(version));
            }

            return _takeoffRepository.GetInstanceRuleIntersection(version, hideRule, instanceRule, _unitConverter, out result);
        }
        /// <summary>
        /// Async form of Intersect. It returns both outcomes together as an
        /// InstanceRuleIntersection with ResultingRule and CanDeleteHideRule.
        /// </summary>
        private async Task<InstanceRuleIntersection> IntersectAsync(int versionId, InstanceRule instanceRule, Domain.BusinessObjects.Rule hideRule)
        {
            var version = (await _versionService.GetByIdAsync(versionId)).FirstOrDefault();
            if (version == null)
            {
                throw new ArgumentNullException(nameof(version));
            }

            var result = await _takeoffRepository.GetInstanceRuleIntersectionAsync(version, hideRule, instanceRule, _unitConverter);
            return result;
        }
        #endregion

        /// <summary>
        /// Wraps both arguments in arrays for the pairing overload.
        /// </summary>
        private void AppendInstanceSetsAsConstraints(VersionedRule propertyRule, InstanceRule instanceRules)
        {
            AppendInstanceSetsAsConstraints(new[] { propertyRule }, new[] { instanceRules });
        }
        private void AppendInstanceSetsAsConstraints(VersionedRule propertyRule, IEnumerable<InstanceRule> instanceRules)
        {
            AppendInstanceSetsAsConstraints(new[] { propertyRule }, instanceRules);
        }
        /// <summary>
        /// Pairs rules by target, with a missing TargetId read as 0. Every instance rule of a
        /// target is appended to every property rule of that target. Example: instance rules on
        /// targets 1 and 2 with property rules only on 1 change only target 1's rules.
        /// </summary>
        private void AppendInstanceSetsAsConstraints(IEnumerable<VersionedRule> propertyRules, IEnumerable<InstanceRule> instanceRules)
        {
            var irLookup = instanceRules.ToLookup(x => x.TargetId.GetValueOrDefault(0), x => x);
            var prLookup = propertyRules.ToLookup(x => x.TargetId.GetValueOrDefault(0), x => x);

            foreach (var ir in irLookup)
            {
                if (prLookup.Contains(ir.Key))
                {
                    foreach (var prule in prLookup[ir.Key])
                    {
                        ir.ForEach(iRule => AppendInstanceSetAsConstraint(prule, iRule));
                    }
                }
            }
        }

        /// <summary>
        /// Appends the <paramref name="instanceRule"/> contents as a <see cref="Constraint"/> of
        /// the <see cref="BaseConstraint.Property"/> of <paramref name="propertyRule"/>.
        /// </summary>
        public void AppendInstanceSetAsConstraint(VersionedRule propertyRule, InstanceRule instanceRule)
        {
            // Both arguments are checked for null before anything is changed.
            if (propertyRule == null)
            {
                throw new ArgumentNullException(nameof(propertyRule));
            }

            if (instanceRule == null)
            {
                throw new ArgumentNullException(nameof(instanceRule));
            }

            // Only property-based rules take instance-set constraints. A rule on the instance-set
            // property itself is rejected.
            if (propertyRule.Property == InstanceRule.InstanceSetProperty)
            {
                throw new ArgumentException("Must be a property based rule.  Property here is " + InstanceRule.InstanceSetProperty, nameof(propertyRule));
            }

            var constraints = propertyRule.Constraints;
            // The constraint is always typed String and keeps the instance rule's exclusion flag,
            // conditions and Count.
            constraints.Add(new Constraint(InstanceRule.InstanceSetProperty, PropertyType.String, instanceRule.IsExcluded, instanceRule.Conditions.ToArray())
            {
                Count = instanceRule.Count
            });
        }

        /// <summary>
        /// Returns null when the merge produces nothing.
        /// </summary>
        private InstanceRule MergeInstanceRule(InstanceRule previousInstances, IReadOnlyCollection<VersionedRule> cftRules, RuleAction action)
        {
            return MergeInstanceRules(new[] { previousInstances }, cftRules, action).FirstOrDefault();
        }

        private async Task<InstanceRule> MergeInstanceRuleAsync(InstanceRule previousInstances, IReadOnlyCollection<VersionedRule> cftRules, RuleAction action)
        {
            var result = await MergeInstanceRulesAsync(new[] { previousInstances }, cftRules, action);
            return result.FirstOrDefault();
        }

        /// <summary>
        /// Groups incoming rules by VersionId and merges each group against the previous rules of
        /// its target. Previous rules of targets that no group merged are carried over unchanged.
        /// Example: previous rules on targets 1 and 2, incoming rules for target 1 on version 10
        /// give target 1's merged rules plus target 2's untouched rules.
        /// </summary>
        private List<InstanceRule> MergeInstanceRules(IEnumerable<InstanceRule> previousInstances, IEnumerable<VersionedRule> cftRules, RuleAction action)
        {
            var (previousInstanceRules, mergedTargetIds, mergedRules) = InitializeVariables(previousInstances);

            // A version group is treated as one target: the TargetId of its first rule decides
            // which previous rules are used.
            foreach (var instances in cftRules.GroupBy(r => r.VersionId))
            {
                (bool canProceed, int? targetId, int versionId, var ruleRange, var instanceRange) = ValidateVersionedRuleAndGetValues(instances, previousInstanceRules);

                // If the merge fails, the target is not recorded, so its previous rules survive
                // through AddMergedRules.
                if (canProceed && TryMergeInstanceRules(versionId, instanceRange, ruleRange, action, out var mergedInstances))
                {
                    AddRulesAndTargetId(mergedInstances, targetId, mergedRules, mergedTargetIds);
                }
            }

            AddMergedRules(previousInstanceRules, mergedTargetIds, mergedRules);

            return mergedRules;
        }

        /// <summary>
        /// Same as MergeInstanceRules, awaiting each version group's merge in turn.
        /// </summary>
        private async Task<List<InstanceRule>> MergeInstanceRulesAsync(IEnumerable<InstanceRule> previousInstances, IEnumerable<VersionedRule> cftRules, RuleAction action)
        {
            var (previousInstanceRules, mergedTargetIds, mergedRules) = InitializeVariables(previousInstances);

            foreach (var instances in cftRules.GroupBy(r => r.VersionId))
            {
                (bool canProceed, int? targetId, int versionId, var ruleRange, var instanceRange) = ValidateVersionedRuleAndGetValues(instances, previousInstanceRules);

                if (canProceed)
                {
                    var (actionResult, result) = await TryMergeInstanceRulesAsync(versionId, instanceRange, ruleRange, action);
                    if (actionResult)
                    {
                        AddRulesAndTargetId(result, targetId, mergedRules, mergedTargetIds);
                    }
                }
            }

            AddMergedRules(previousInstanceRules, mergedTargetIds, mergedRules);

            return mergedRules;
        }

        /// <summary>
        /// Previous rules are keyed by their nullable TargetId; both result lists start empty.
        /// </summary>
        private (ILookup<int?, InstanceRule> previousInstanceRules, List<int> mergedTargetIds, List<InstanceRule> mergedRules) InitializeVariables(IEnumerable<InstanceRule> previousInstances)
        {
            return (previousInstances.ToLookup(x => x.TargetId, x => x), new List<int>(), new List<InstanceRule>());
        }

        private (bool canProceed, int? targetId, int versionId, IGrouping<int, VersionedRule> ruleRange, IEnumerable<InstanceRule> instanceRange) ValidateVersionedRuleAndGetValues(IGrouping<int, VersionedRule> versionedRule, ILookup<int?, InstanceRule> previousInstanceRules)
        {
            // Version id 0 skips the group with a warning, leaving that target's previous rules to
            // be carried over.
            if (versionedRule.Key == 0)
            {
                Logger.LogWarning("Model version id equal to 0 encountered while converting to instance rules");
                return (false, default, default, versionedRule, new List<InstanceRule>());
            }
            var targetId = versionedRule.First().TargetId;
            if (!targetId.HasValue)
            {
                Logger.LogWarning("Previous instance rule does not have a target id.");
                return (false, default, default, versionedRule, new List<InstanceRule>());
            }
            var versionId = versionedRule.Key;
            var ruleRange = versionedRule;
            // A target with no previous rules merges against an empty array.
            var instanceRange = previousInstanceRules.Contains(targetId) ? previousInstanceRules[targetId] : new InstanceRule[] { };

            return (true, targetId, versionId, ruleRange, instanceRange);
        }

        private void AddRulesAndTargetId(IEnumerable<InstanceRule> rules, int? targetId, List<InstanceRule> mergedRules, List<int> mergedTargetIds)
        {
            // Zero-count results are dropped, yet the target is still recorded. If every result is
            // dropped, the target ends with no rules, and its previous rules are not carried over.
            mergedRules.AddRange(rules.Where(r => r.Count != 0));
            // Value is present here because canProceed is true only when targetId has a value.
            mergedTargetIds.Add(targetId.Value);
        }

        private void AddMergedRules(ILookup<int?, InstanceRule> previousInstanceRules, List<int> mergedTargetIds, List<InstanceRule> mergedRules)
        {
            foreach (var grouping in previousInstanceRules)
            {
                // A null key compares as target 0.
                if (!mergedTargetIds.Contains(grouping.Key.GetValueOrDefault()))
                {
                    mergedRules.AddRange(grouping);
                }
            }
        }

        /// <summary>
        /// Looks up the version, merges through the repository and stamps versionId on every
        /// result. It returns true only when at least one rule comes back.
        /// </summary>
        public bool TryMergeInstanceRules(int versionId, IEnumerable<InstanceRule> existing, IEnumerable<Rule> cftRules, RuleAction action, out IEnumerable<InstanceRule> instanceRules)
        {
            var version = _versionService.GetById(versionId).FirstOrDefault();

            (bool versionIsNull, IEnumerable<InstanceRule>? result, List<Rule> mappedRules) = CheckIfVerionIsNullAndMapRulesIfVersionOk(version, cftRules);

            // An out parameter must be assigned before returning; when the version is missing, it
            // is set to null.
            instanceRules = result!;
            if (versionIsNull)
            {
                return false;
            }

            // ToList materializes the repository's results, so the version ids stamped next stay
            // on the same objects that are returned.
            instanceRules = _takeoffRepository.MergeInstanceRules(version!, existing, mappedRules, _unitConverter, action).ToList();

            SetVersionIdInAllIntanceRules(versionId, instanceRules);

            return instanceRules.Any();
        }

        public async Task<(bool, IEnumerable<InstanceRule> instanceRules)> TryMergeInstanceRulesAsync(int versionId, IEnumerable<InstanceRule> existing, IEnumerable<Rule> cftRules, RuleAction action)
        {
            var version = (await _versionService.GetByIdAsync(versionId)).FirstOrDefault();

            (bool versionIsNull, IEnumerable<InstanceRule> instanceRules, List<Rule> mappedRules) = CheckIfVerionIsNullAndMapRulesIfVersionOk(version, cftRules);

            if (versionIsNull)
            {
                return (false, instanceRules);
            }

            instanceRules = (await _takeoffRepository.MergeInstanceRulesAsync(version!, existing, mappedRules, _unitConverter, action)).ToList();

            SetVersionIdInAllIntanceRules(versionId, instanceRules);

            return (instanceRules.Any(), instanceRules);
        }

        /// <summary>
        /// The result element is always null; the rule list is built only when the version exists.
        /// </summary>
        private (bool versionIsNull, IEnumerable<InstanceRule> result, List<Rule> mappedRules) CheckIfVerionIsNullAndMapRulesIfVersionOk(ModelVersion? version, IEnumerable<Rule> cftRules)
        {
            if (version == null)
            {
                return (true, null, null);
            }

            var rules = cftRules.ToList();
            return (false, null, rules);
        }

        /// <summary>
        /// Rules without a target are copied over as they are. Rules with a target are replaced by
        /// a union merge against their model's latest version, starting from no instance rules. A
        /// target whose model is not returned by FindAllById makes the dictionary indexer throw
        /// KeyNotFoundException.
        /// </summary>
        public RuleSet ConvertPropertyRulesToInstanceRules(RuleSet ruleSet)
        {
            var updatedRuleSet = new RuleSet(ruleSet.Rules.Where(r => !r.TargetId.HasValue).ToArray());

            var rulesLookup = ruleSet.Rules.Where(r => r.TargetId.HasValue).ToLookup(r => r.TargetId.GetValueOrDefault(0), r => r);
            // All models are fetched in a single repository call rather than one per target.
            var modelsDict = _modelRepository.FindAllById(rulesLookup.Select(l => l.Key).ToArray()).ToDictionary(m => m.Id, m => m);

            foreach (var rules in rulesLookup)
            {
                var model = modelsDict[rules.Key];
                var version = model.LatestVersion;

                var instanceRules = _takeoffRepository.MergeInstanceRules(version, new List<InstanceRule>(), rules.ToList(), _unitConverter, RuleAction.Union);

                updatedRuleSet.Rules.AddRange(instanceRules);
            }

            return updatedRuleSet;
        }

        /// <summary>
        /// Same conversion as ConvertPropertyRulesToInstanceRules, with the model lookup and each
        /// merge awaited in turn.
        /// </summary>
        public async Task<RuleSet> ConvertPropertyRulesToInstanceRulesAsync(RuleSet ruleSet)
        {
            var updatedRuleSet = new RuleSet(ruleSet.Rules.Where(r => !r.TargetId.HasValue).ToArray());

            var rulesLookup = ruleSet.Rules.Where(r => r.TargetId.HasValue).ToLookup(r => r.TargetId.GetValueOrDefault(0), r => r);
            var modelsDict = (await _modelRepository.FindAllByIdAsync(rulesLookup.Select(l => l.Key).ToArray())).ToDictionary(m => m.Id, m => m);

            foreach (var rules in rulesLookup)
            {
                var model = modelsDict[rules.Key];
                var version = model.LatestVersion;

                var instanceRules = await _takeoffRepository.MergeInstanceRulesAsync(version, new List<InstanceRule>(), rules.ToList(), _unitConverter, RuleAction.Union);

                updatedRuleSet.Rules.AddRange(instanceRules);
            }

            return updatedRuleSet;
        }

        /// <summary>
        /// Overwrites VersionId on each rule, so the results report the version they were merged
        /// against.
        /// </summary>
        private void SetVersionIdInAllIntanceRules(int versionId, IEnumerable<InstanceRule> instanceRules)
        {
            foreach (var r in instanceRules)
            {
                r.VersionId = versionId;
            }
        }

        #endregion

        #region Protected/Private Mapping Methods

        /// <summary>
        /// Virtual so that a derived class can replace the mapping. By default it uses the shared
        /// MappingUtility instance.
        /// </summary>
        protected virtual Domain.BusinessObjects.Rule MapToRule(VersionedRule rule)
        {
            return Common.Core.Plumbing.MappingUtility.Instance.Map<Domain.BusinessObjects.Rule>(rule);
        }

        #endregion
    }
}
