/*
 * Pairs two items on the same Property, matches their condition lists, and derives a containment
 * relationship from those matches. The constructor rejects items whose Property differs and then
 * calls the virtual Initialize, so subclass overrides run before their own constructor bodies.
 * Initialize fills ConditionMatches and the first-only and second-only leftovers. GetRelationship
 * later reads these through the lazily cached Relationship.
 */
using System;
using System.Linq;

namespace Assemble.Domain.BusinessObjects.Sets
{
    public abstract class BaseConstraintMatch<TItem> : SetMatch<TItem> where TItem : BaseConstraint
    {
        public ConditionMatch[] ConditionMatches { get; private set; }
        
        public Condition[] FirstOnlyConditions { get; private set; }

        public Condition[] SecondOnlyConditions { get; private set; }

        protected BaseConstraintMatch(TItem firstItem, TItem secondItem)
            : base(firstItem, secondItem)
        {
            if (firstItem.Property != secondItem.Property)
            {
                throw new ArgumentOutOfRangeException($"Property names do not match: {secondItem.Property} and {firstItem.Property}");
            }

            Initialize();
        }

        protected virtual void Initialize()
        {
            // Numeric items keep each second condition that is in range of FirstItem and pair it
            // with every first condition, whatever their relationship. For example, first {A,B}
            // and an in-range X give (A,X) and (B,X).
            if (FirstItem.IsNumeric && SecondItem.IsNumeric)
            {
                ConditionMatches = SecondItem.Conditions
                    .Where(condition => condition.IsInRange(FirstItem))
                    .SelectMany(sc =>
                            FirstItem.Conditions.Select(fc => new ConditionMatch(fc, sc)))
                    .ToArray();
            }
            else
            {
                // Otherwise every pair is built, and only the fully or partially containing pairs
                // are kept.
                ConditionMatches = SecondItem.Conditions.SelectMany(sc =>
                        FirstItem.Conditions.Select(fc => new ConditionMatch(fc, sc))
                            .Where(m => m.Relationship == SetRelationship.FullyContains || m.Relationship == SetRelationship.PartiallyContains))
                    .ToArray();
            }

            // A condition is first-only when it appears in no match, compared with Equals.
            FirstOnlyConditions = FirstItem.Conditions
                .Where(fc => !ConditionMatches.Any(mc => mc.FirstItem.Equals(fc)))
                .ToArray();

            SecondOnlyConditions = SecondItem.Conditions
                .Where(sc => !ConditionMatches.Any(mc => mc.SecondItem.Equals(sc)))
                .ToArray();
        }

        protected override SetRelationship GetRelationship()
        {
            // Empty SecondItem.Conditions makes All true, which gives FullyContains.
            if (SecondItem.Conditions.All(sc => ConditionMatches.Any(m => m.SecondItem.Equals(sc) && m.Relationship == SetRelationship.FullyContains)))
            {
                return SetRelationship.FullyContains;
            }

            if (SecondItem.Conditions.Any(sc => ConditionMatches.Any(m => m.SecondItem.Equals(sc) && (m.Relationship == SetRelationship.FullyContains || m.Relationship == SetRelationship.PartiallyContains))))
            {
                return SetRelationship.PartiallyContains;
            }

            return SetRelationship.NotContaining;
        }
    }
}
