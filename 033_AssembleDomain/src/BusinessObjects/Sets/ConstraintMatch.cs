/*
 * Pairs one constraint from each of two rules on the same property, then edits the second
 * constraint or the second rule from the match results. The two rules are kept so that each
 * constraint's exclusion can be compared with the rule passed alongside it. The condition lists
 * are changed in place, while Relationship stays as first computed.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Assemble.Domain.BusinessObjects;
using General = Assemble.Public.General;

namespace Assemble.Domain.BusinessObjects.Sets
{
    public class ConstraintMatch : BaseConstraintMatch<Constraint>
    {
        private Rule FirstRule { get; set; }

        private Rule SecondRule { get; set; }

        public ConstraintMatch(Constraint firstItem, Constraint secondItem, Rule firstRule, Rule secondRule)
            : base (firstItem, secondItem)
        {
            FirstRule = firstRule;
            SecondRule = secondRule;
        }

        public void Remove(RuleSet set)
        {

        }

        /// <summary>
        /// Returns whether any matches existed, not whether each Remove found its condition.
        /// </summary>
        public bool RemoveConditions()
        {
            foreach (var c in ConditionMatches)
            {
                SecondItem.Conditions.Remove(c.SecondItem);
            }

            return ConditionMatches.Length != 0;
        }

        public bool RemoveConditionsFromFirst()
        {
            foreach (var c in ConditionMatches)
            {
                FirstItem.Conditions.Remove(c.FirstItem);
            }

            return ConditionMatches.Length != 0;
        }

        /// <summary>
        /// Copies into the second constraint the conditions of the first constraint that matched
        /// nothing.
        /// </summary>
        public bool AddConditions()
        {
            foreach (var c in FirstOnlyConditions)
            {
                SecondItem.Conditions.Add(c);
            }

            return FirstOnlyConditions.Length != 0;
        }

        public void Apply(RuleSet set)
        {
        }

        public bool AddNewConstraint()
        {
            if (Relationship == SetRelationship.FullyContains)
            {
                // With FirstItem excluded this is SecondItem.IsExcluded == true; otherwise it is
                // SecondItem.IsExcluded != false. Both give SecondItem.IsExcluded.
                var isExcluded = !FirstItem.IsExcluded ? SecondItem.IsExcluded != FirstItem.IsExcluded : SecondItem.IsExcluded == FirstItem.IsExcluded;
                SecondRule.Constraints.Add(new Constraint(SecondItem.Property, SecondItem.PropertyType, isExcluded, SecondItem.Conditions.ToArray()));

                return true;
            }

            throw new NotImplementedException("Handle partially matching constraints?");
        }

        public bool AddOrRemoveConditions()
        {
            // If the exclusion flag on either side differs from its rule's flag, the pair adds
            // first-only conditions instead of removing matched ones.
            if (IsFirstItemExclusivityInverted || IsSecondItemExclusivityInverted)
            {
                return AddConditions();
            }

            return RemoveConditions();
        }

        public bool IsFirstItemExclusivityInverted => FirstItem.IsExcluded != FirstRule.IsExcluded;

        public bool IsSecondItemExclusivityInverted => SecondItem.IsExcluded != SecondRule.IsExcluded;

        public override string ToString()
        {
            return $"{FirstItem}\r\n{Relationship.ToString().ToUpper()}\r\n{SecondItem}";
        }
    }
}
