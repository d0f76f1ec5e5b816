/*
 * Matches two rules on the same Property and merges the first into the second inside a RuleSet.
 * Construction builds condition matches in the base class, then pairs constraints by Property and
 * sorts them by a fixed property level. Apply picks an add or a remove path from whether both
 * rules share IsExcluded and from the cached Relationship. Those paths edit the second rule's
 * conditions and constraints, or add and remove rules in the set, and return whether anything
 * changed. Because Relationship is cached, the edits Apply makes never re-classify the match.
 */
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using Assemble.Public;
using General = Assemble.Public.General;

namespace Assemble.Domain.BusinessObjects.Sets
{
    public class RuleMatch : BaseConstraintMatch<Rule>
    {
        /// <summary>
        /// Ranks constraint properties from broad to specific. ConstraintMatches and the first-only
        /// and second-only arrays are sorted by this rank, so the last entry is the most specific.
        /// </summary>
        private static readonly Dictionary<string, int> PropertyLevels = new Dictionary<string, int>
        {
            { "CategoryName", 0 },
            { "FamilyName", 1 },
            { "TypeName", 2 },
            { "SourceId", 3 },
        };

        public ConstraintMatch[] ConstraintMatches { get; set; }

        private Constraint[] SecondOnlyConstraints { get; set; }

        private Constraint[] FirstOnlyConstraints { get; set; }

        public RuleMatch(Rule firstItem, Rule secondItem)
            : base(firstItem, secondItem)
        {
        }

        public bool Apply(RuleSet set)
        {
            Dump();

            // Equal exclusion flags take the add paths and opposite flags take the remove paths;
            // any other Relationship value changes nothing and returns false.
            if (FirstItem.IsExcluded == SecondItem.IsExcluded)
            {
                if (Relationship == SetRelationship.FullyContains)
                {
                    return AddFullyContainingRule(set);
                }

                if (Relationship == SetRelationship.NotContaining)
                {
                    return AddNotContainingRule(set);
                }

                if (Relationship == SetRelationship.PartiallyContains)
                {
                    return AddPartiallyContainingRule(set);
                }
            }
            else
            {
                if (Relationship == SetRelationship.FullyContains)
                {
                    return RemoveFullyContainingRule(set);
                }

                if (Relationship == SetRelationship.PartiallyContains || Relationship == SetRelationship.NotContaining)
                {
                    return RemovePartiallyContainingRule(set);
                }
            }

            return false;
        }
        
        /// <summary>
        /// Opposite exclusion with full containment drops the second rule from the set outright.
        /// </summary>
        private bool RemoveFullyContainingRule(RuleSet set)
        {
            set.Rules.Remove(SecondItem);
            return true;
        }

        private bool RemovePartiallyContainingRule(RuleSet set)
        {
            // A constraint that exists only on the second rule blocks any change.
            if (SecondOnlyConstraints.Any())
            {
                return false;
            }

            if (HasFirstOnlyConstraints)
            {
                // A constraint pair with no containment, or no containment overall, also blocks
                // the change.
                if (HasUncontainedConstraints || Relationship == SetRelationship.NotContaining)
                {
                    return false;
                }

                // Every second condition has a first condition that fully contains it; this is
                // also true when the second rule has no conditions.
                if (AllConditionsAreFullyContained)
                {
                    // The list is created on demand because the adds below need it.
                    if (SecondItem.Constraints == null)
                    {
                        SecondItem.Constraints = new List<Constraint>();
                    }

                    var hasMatchedOrFirstOnlyConstraints = false;
                    if (HasConstraintMatches)
                    {
                        if (Relationship == SetRelationship.FullyContains)
                        {
                            // Each matched second constraint is replaced by a new copy built
                            // through AddNewConstraint, which adds to SecondRule; here SecondRule
                            // is SecondItem.
                            foreach (var cm in ConstraintMatches)
                            {
                                SecondItem.Constraints.Remove(cm.SecondItem);
                                hasMatchedOrFirstOnlyConstraints |= cm.AddNewConstraint();
                            }

                            // First-only constraints are copied in, keeping their Count, and are
                            // excluded when either the first rule or the constraint is excluded.
                            foreach (var c in FirstOnlyConstraints)
                            {
                                SecondItem.Constraints.Add(new Constraint(
                                    c.Property,
                                    c.PropertyType,
                                    FirstItem.IsExcluded || c.IsExcluded,
                                    c.Conditions.ToArray())
                                {
                                    Count = c.Count
                                });

                                hasMatchedOrFirstOnlyConstraints = true;
                            }
                        }
                        else if (Relationship == SetRelationship.PartiallyContains)
                        {
                            // On partial containment the second rule stays in place. A new rule is
                            // built from the matched second conditions, with the second rule's
                            // exclusion and the first rule's TargetId.
                            var containingRule = new Rule(
                                SecondItem.Property,
                                SecondItem.PropertyType,
                                ConditionMatches.Select(cm => cm.SecondItem).ToArray())
                            {
                                IsExcluded = SecondItem.IsExcluded,
                                TargetId = FirstItem.TargetId,
                            };

                            foreach (var cx in ConstraintMatches)
                            {
                                var sc = cx.SecondItem;
                                var constraint = new Constraint(sc.Property, sc.PropertyType, sc.IsExcluded);
                                containingRule.Constraints.Add(constraint);

                                // For a partially contained pair, the matched conditions move from
                                // the original constraint to the copy. For a fully contained pair
                                // they are copied, and the original keeps them.
                                var hasPartialMatch = cx.Relationship == SetRelationship.PartiallyContains;
                                foreach (var cm in cx.ConditionMatches)
                                {
                                    if (hasPartialMatch)
                                    {
                                        sc.Conditions.Remove(cm.SecondItem);
                                    }

                                    constraint.Conditions.Add(cm.SecondItem);
                                }
                            }

                            foreach (var c in FirstOnlyConstraints)
                            {
                                containingRule.Constraints.Add(new Constraint(c.Property, c.PropertyType, c.IsExcluded, c.Conditions.ToArray())
                                {
                                    Count = c.Count
                                });
                            }

                            set.Rules.Add(containingRule);

                            // The second rule is dropped only when every constraint pair is fully
                            // contained and no second-only constraint exists.
                            if (ConstraintMatches.All(cm => cm.Relationship == SetRelationship.FullyContains) && SecondOnlyConstraints.Length == 0)
                            {
                                set.Rules.Remove(SecondItem);
                            }

                            hasMatchedOrFirstOnlyConstraints = true;
                        }
                    }
                    else
                    {
                        // With no constraint pairs, the first rule's constraints are simply added
                        // to the second, using the same exclusion rule as above.
                        foreach (var c in FirstOnlyConstraints)
                        {
                            SecondItem.Constraints.Add(new Constraint(c.Property, c.PropertyType, FirstItem.IsExcluded || c.IsExcluded, c.Conditions.ToArray()) { Count = c.Count });
                            hasMatchedOrFirstOnlyConstraints = true;
                        }
                    }

                    return hasMatchedOrFirstOnlyConstraints;
                }
                else
                {
                    // Not every second condition is contained, so the matched ones are moved off
                    // the second rule into a new rule that carries copies of the first-only
                    // constraints. For example, second conditions {X,Y} with X matched leave {Y}
                    // on the second rule and put {X} on the new one.
                    foreach (var c in ConditionMatches)
                    {
                        SecondItem.Conditions.Remove(c.SecondItem);
                    }

                    var containingRule = new Rule(
                        SecondItem.Property,
                        SecondItem.PropertyType,
                        ConditionMatches.Select(cm => cm.SecondItem).ToArray())
                    {
                        IsExcluded = SecondItem.IsExcluded,
                        TargetId = FirstItem.TargetId,
                    };

                    foreach (var c in FirstOnlyConstraints)
                    {
                        containingRule.Constraints.Add(new Constraint(c.Property, c.PropertyType, c.IsExcluded, c.Conditions.ToArray())
                        {
                            Count = c.Count
                        });
                    }

                    set.Rules.Add(containingRule);
                    return true;
                }
            }
            else
            {
                // From here on, every first constraint is paired with a second one.
                var hasMatches = false;
                if (HasConstraintMatches)
                {
                    if (ConstraintExclusivityInversionCount > 0)
                    {
                        // A split is needed when any pair except the most specific one is not
                        // fully contained. Ordered pairs [Category Partial, Family Full] split,
                        // while a single pair never does because Take(0) is empty.
                        var shouldSplit = ConstraintMatches
                            .Take(ConstraintMatches.Length - 1)
                            .Any(cm => cm.Relationship != SetRelationship.FullyContains);

                        if (shouldSplit)
                        {
                            // The split rule is excluded if either rule is. Each of its
                            // constraints takes the second constraint's property and exclusion,
                            // with the first constraint's conditions; the second rule is left
                            // unchanged.
                            var containingRule = new Rule(
                                SecondItem.Property,
                                SecondItem.PropertyType,
                                ConditionMatches.Select(cm => cm.SecondItem).ToArray())
                            {
                                IsExcluded = FirstItem.IsExcluded || SecondItem.IsExcluded,
                                TargetId = FirstItem.TargetId,
                            };

                            foreach (var cx in ConstraintMatches)
                            {
                                var sc = cx.SecondItem;
                                var constraint = new Constraint(sc.Property, sc.PropertyType, sc.IsExcluded, cx.FirstItem.Conditions.ToArray());
                                containingRule.Constraints.Add(constraint);
                            }

                            set.Rules.Add(containingRule);
                            return true;
                        }

                        foreach (var cm in ConstraintMatches)
                        {
                            // Without a split, only the pairs that are not fully contained are
                            // edited. Matching exclusion adds the first constraint's unmatched
                            // conditions, and opposite exclusion removes the matched ones.
                            if (cm.Relationship != SetRelationship.FullyContains)
                            {
                                if (cm.SecondItem.IsExcluded == cm.FirstItem.IsExcluded)
                                {
                                    hasMatches |= cm.AddConditions();
                                }
                                else if (cm.SecondItem.IsExcluded != cm.FirstItem.IsExcluded)
                                {
                                    hasMatches |= cm.RemoveConditions();
                                }
                            }
                        }
                    }
                    else if (Relationship != SetRelationship.NotContaining)
                    {
                        // With no inverted exclusion and some overall containment, pairs are
                        // walked from the most specific level back, each losing its matched
                        // conditions. The walk stops after the first pair that is not fully
                        // contained, so [Category Full, Family Partial] edits only Family.
                        foreach (var cm in ConstraintMatches.Reverse())
                        {
                            hasMatches |= cm.RemoveConditions();
                            if (cm.Relationship != SetRelationship.FullyContains)
                            {
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // With no constraint pairs, fully contained second conditions are removed from
                    // the second rule.
                    foreach (var cm in ConditionMatches.Where(c => c.Relationship == SetRelationship.FullyContains))
                    {
                        hasMatches |= SecondItem.Conditions.Remove(cm.SecondItem);

                        // hasMatches stays true once any removal succeeds, so every later pair
                        // also removes that condition from FirstItem.
                        if (hasMatches)
                        {
                            FirstItem.Conditions.Remove(cm.SecondItem);
                        }
                    }
                }

                return hasMatches;
            }
        }

        /// <summary>
        /// Counts the pairs where either constraint's exclusion differs from the rule passed into
        /// its ConstraintMatch.
        /// </summary>
        private int ConstraintExclusivityInversionCount => ConstraintMatches.Count(cm => cm.IsFirstItemExclusivityInverted || cm.IsSecondItemExclusivityInverted);

        private bool HasFirstOnlyConstraints => FirstOnlyConstraints.Length != 0;

        private bool AddFullyContainingRule(RuleSet set)
        {
            // The first rule fully contains the second with the same exclusion, so the second
            // takes the first's conditions.
            SecondItem.Conditions.Clear();
            SecondItem.Conditions.AddRange(FirstItem.Conditions);

            // If any constraint is inverted, every matched and second-only constraint is removed
            // from the second rule, which covers each of its constraints. The result says whether
            // any Remove succeeded.
            if (ConstraintExclusivityInversionCount > 0)
            {
                var hasMatches = false;

                foreach (var cm in ConstraintMatches)
                {
                    hasMatches |= SecondItem.Constraints.Remove(cm.SecondItem);
                }

                foreach (var c in SecondOnlyConstraints)
                {
                    hasMatches |= SecondItem.Constraints.Remove(c);
                }

                return hasMatches;
            }

            // Otherwise the second rule's constraints become a new list holding the first rule's
            // constraints. If the first rule has none, the second ends with none.
            if (SecondItem.HasConstraints())
            {
                SecondItem.Constraints.Clear();
            }

            if (FirstItem.HasConstraints())
            {
                SecondItem.Constraints = new List<Constraint>(FirstItem.Constraints);
            }

            return true;
        }

        private bool AddNotContainingRule(RuleSet set)
        {
            // When neither rule has constraints, the first-only conditions are appended to the
            // second.
            if (!FirstItem.HasConstraints() && !SecondItem.HasConstraints())
            {
                foreach (var c in FirstOnlyConditions)
                {
                    SecondItem.Conditions.Add(c);
                }

                if (FirstOnlyConditions.Length != 0)
                {
                    // The first count is added once when any condition is added.
                    SecondItem.Count += FirstItem.Count;
                }

                return FirstOnlyConditions.Length != 0;
            }

            // A second-only constraint blocks the merge. So does any pair other than the last,
            // most specific one that is not fully contained.
            if (SecondOnlyConstraints.Length != 0)
            {
                return false;
            }

            if (ConstraintMatches.Length > 1)
            {
                var containsUnFullyContains = ConstraintMatches.Reverse().Skip(1).Any(cm => cm.Relationship != SetRelationship.FullyContains);

                if (containsUnFullyContains)
                {
                    return false;
                }
            }

            // The pairs' first-only conditions are added only when every first condition is
            // matched. The result reports whether pairs exist, not whether any condition was
            // added.
            if (FirstOnlyConditions.Length == 0)
            {
                foreach (var cm in ConstraintMatches)
                {
                    cm.AddConditions();
                }

                return ConstraintMatches.Length != 0;
            }

            return false;
        }
        
        private bool AddPartiallyContainingRule(RuleSet set)
        {
            var hasMatchedOrFirstOnlyConstraints = false;

            // A special case is handled here. It needs all of the following: every second
            // condition fully contained, no second-only constraints, a pair count one less than
            // the first rule's constraint count, every pair fully contained, and at least one pair
            // with opposite exclusion. Then the first-only constraints are added to the second
            // rule; for example, first constraints Category, Family and Type, with Category and
            // Family paired, add Type.
            if (AllConditionsAreFullyContained)
            {
                if (!SecondOnlyConstraints.Any() && FirstItem.HasConstraints() && ConstraintMatches.Count() == FirstItem.Constraints.Count() - 1)
                {
                    if (ConstraintMatches.All(c => c.Relationship == SetRelationship.FullyContains))
                    {
                        if (ConstraintMatches.Any(c => c.FirstItem.IsExcluded != c.SecondItem.IsExcluded))
                        {
                            foreach (var c in FirstOnlyConstraints)
                            {
                                hasMatchedOrFirstOnlyConstraints = true;
                                SecondItem.Constraints.Add(c);
                            }

                            return hasMatchedOrFirstOnlyConstraints;
                        }
                    }
                }
            }

            // Otherwise the first-only conditions are appended only when ConstraintsAreEqual holds
            // for the two rules; falling through every branch returns false.
            if (FirstOnlyConditions.Any() && FirstItem.ConstraintsAreEqual(SecondItem.Constraints))
            {
                foreach (var c in FirstOnlyConditions)
                {
                    hasMatchedOrFirstOnlyConstraints = true;
                    SecondItem.Conditions.Add(c);
                }

                return hasMatchedOrFirstOnlyConstraints;
            }

            return false;
        }

        /// <summary>
        /// Sums the rule-level condition matches and every constraint pair's condition matches; for
        /// example, 2 rule matches and pairs with 1 and 3 give 6.
        /// </summary>
        public int TotalConditionsMatch => ConditionMatches.Length + ConstraintMatches.Aggregate(0, (sum, x) => sum + x.ConditionMatches.Length);

        protected override void Initialize()
        {
            // Runs from the base constructor, so these arrays are ready before RuleMatch's
            // constructor body and before Relationship is first read.
            base.Initialize();
            InitializeConstraintMatches();
        }

        private void InitializeConstraintMatches()
        {
            var constraintMatches = new List<ConstraintMatch>();
            if (SecondItem.HasConstraints() && FirstItem.HasConstraints())
            {
                // This is an inner join on Property. A second constraint with no first constraint
                // of the same property gets no pair, and two first constraints on one property
                // give two pairs.
                constraintMatches.AddRange(
                    from sc in SecondItem.Constraints
                    join fc in FirstItem.Constraints on sc.Property equals fc.Property
                    select new ConstraintMatch(fc, sc, FirstItem, SecondItem));
            }

            // Pairs are sorted by the second constraint's level; OrderBy is stable, so equal
            // levels keep their join order.
            ConstraintMatches = constraintMatches
                .OrderBy(m => GetConstraintPropertyLevel(m.SecondItem))
                .ToArray();

            // A side without constraints yields an empty array, so the length checks elsewhere
            // never see null here.
            FirstOnlyConstraints = FirstItem.HasConstraints()
                ? FirstItem.Constraints
                    .Where(fc => !ConstraintMatches.Any(mc => mc.FirstItem.Equals(fc)))
                    .OrderBy(GetConstraintPropertyLevel)
                    .ToArray()
                : new Constraint [0];

            SecondOnlyConstraints = SecondItem.HasConstraints()
                ? SecondItem.Constraints
                    .Where(sc => !ConstraintMatches.Any(mc => mc.SecondItem.Equals(sc)))
                    .OrderBy(GetConstraintPropertyLevel)
                    .ToArray()
                : new Constraint[0];
        }

        private int GetConstraintPropertyLevel(Constraint constraint)
        {
            var level = 0;
            // TryGetValue leaves level at 0 on a miss, so unlisted properties sort with
            // CategoryName.
            PropertyLevels.TryGetValue(constraint.Property, out level);
            return level;
        }

        protected override SetRelationship GetRelationship()
        {
            // The condition-level result passes through unchanged when it orders below
            // PartiallyContains in SetRelationship; otherwise the constraints refine it.
            var baseRelationship = base.GetRelationship();
            if (baseRelationship < SetRelationship.PartiallyContains)
            {
                return baseRelationship;
            }

            // Any first-only constraint makes the match partial before pair results are checked,
            // and a NotContaining pair outranks a partial one.
            if (FirstOnlyConstraints.Length != 0)
            {
                return SetRelationship.PartiallyContains;
            }

            if (ConstraintMatches.Any(cm => cm.Relationship == SetRelationship.NotContaining))
            {
                return SetRelationship.NotContaining;
            }

            if (ConstraintMatches.Any(cm => cm.Relationship == SetRelationship.PartiallyContains))
            {
                return SetRelationship.PartiallyContains;
            }

            return baseRelationship;
        }

        private bool HasConstraintMatches => ConstraintMatches.Length != 0;

        /// <summary>
        /// True when the second rule has no conditions, because All over an empty list is true.
        /// </summary>
        private bool AllConditionsAreFullyContained => SecondItem.Conditions.All(sc => FirstItem.Conditions.Any(fc => fc.GetRelationship(sc) == SetRelationship.FullyContains));

        private bool HasUncontainedConstraints => ConstraintMatches.Any(cm => cm.Relationship == SetRelationship.NotContaining);

        private void Dump()
        {
            var sb = new StringBuilder();
            // Summarises counts as M (matches), F (first-only) and S (second-only) for both
            // conditions and constraints, followed by the relationship and each non-empty group.
            sb.AppendFormat(
                "{0} Conditions (M:{1} F:{2} S:{3}) Constraints (M:{4} F:{5} S:{6})\r\n",
                FirstItem.Property,
                ConditionMatches.Length,
                FirstOnlyConditions.Length,
                SecondOnlyConditions.Length,
                ConstraintMatches.Length,
                FirstOnlyConstraints.Length,
                SecondOnlyConstraints.Length);

            sb.AppendFormat("{0}\r\n", this.Relationship);

            DumpConditions(sb, ConditionMatches);
            DumpConditions(sb, "First", FirstOnlyConditions);
            DumpConditions(sb, "Second", SecondOnlyConditions);
            
            DumpConstraints(sb, ConstraintMatches);
            DumpConstraints(sb, "First", FirstOnlyConstraints);
            DumpConstraints(sb, "Second", SecondOnlyConstraints);
        }

        private void DumpConditions(StringBuilder sb, ConditionMatch[] matches)
        {
            // Empty groups are skipped, so the summary lists only groups that have entries.
            if (matches.Length == 0)
            {
                return;
            }

            sb.AppendLine("Matches: " + string.Join(", ", matches.Select(m => $"{m.Relationship} {m.SecondItem}")));
        }

        private void DumpConditions(StringBuilder sb, string name, Condition[] conditions)
        {
            if (conditions.Length == 0)
            {
                return;
            }

            sb.AppendLine(name + ": " + string.Join(", ", conditions.ToList()));
        }
        
        private void DumpConstraints(StringBuilder sb, ConstraintMatch[] matches)
        {
            if (matches.Length == 0)
            {
                return;
            }

            // Constraint lines are indented two spaces and show only the property of each matched
            // second constraint.
            sb.AppendLine("  Matches: " + string.Join(", ", matches.Select(m => $"{m.Relationship} {m.SecondItem.Property}")));
        }

        private void DumpConstraints(StringBuilder sb, string name, Constraint[] constraints)
        {
            if (constraints.Length == 0)
            {
                return;
            }

            sb.AppendLine("  " + name + ": " + string.Join(", ", constraints.ToList()));
        }
    }
}
