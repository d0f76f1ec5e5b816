/*
 * Holds an ordered, non-null pair of items and a Relationship that subclasses compute in
 * GetRelationship.
 */
using System;

namespace Assemble.Domain.BusinessObjects.Sets
{
    public abstract class SetMatch<TItem>
    {
        private readonly Lazy<SetRelationship> _relationship;

        public TItem FirstItem { get; private set; }

        public TItem SecondItem { get; private set; }

        public SetRelationship Relationship => _relationship.Value;

        protected SetMatch(TItem firstItem, TItem secondItem)
        {
            if (firstItem == null)
            {
                throw new ArgumentNullException(nameof(firstItem));
            }

            if (secondItem == null)
            {
                throw new ArgumentNullException(nameof(secondItem));
            }

            FirstItem = firstItem;
            SecondItem = secondItem;

            // Lazy defers GetRelationship to the first read of Relationship, normally after
            // derived constructors and Initialize have run. It caches the result, so later edits
            // to the items do not change it.
            _relationship = new Lazy<SetRelationship>(GetRelationship);
        }

        protected abstract SetRelationship GetRelationship();
    }
}
