/*
 * Pairs two conditions and takes their relationship from the first condition's GetRelationship
 * against the second, computed once through the base lazy cache.
 */
using System;

namespace Assemble.Domain.BusinessObjects.Sets
{
    public class ConditionMatch : SetMatch<Condition>
    {
        public ConditionMatch(Condition firstItem, Condition secondItem)
            : base(firstItem, secondItem)
        {
        }

        protected override SetRelationship GetRelationship()
        {
            return FirstItem.GetRelationship(SecondItem);
        }

        /// <summary>
        /// The merged condition is the first one, unchanged.
        /// </summary>
        public Condition GetResultingCondition()
        {
            return FirstItem;
        }

        public override string ToString()
        {
            return $"{FirstItem} {Relationship.ToString().ToUpper()} {SecondItem}";
        }
    }
}
