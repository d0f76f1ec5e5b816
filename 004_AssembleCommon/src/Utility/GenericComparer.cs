/*
 * Wraps a Comparison<T> delegate as an IComparer<T>, so a lambda can be passed where a comparer
 * object is required.
 */
using System;
using System.Collections.Generic;

namespace Assemble.Common.Utility
{
    public class GenericComparer<T> : IComparer<T>
    {
        private Comparison<T> comparison;

        public GenericComparer(Comparison<T> comparison)
        {
            // Rejecting null here means Compare needs no check of its own.
            if (comparison == null)
            {
                throw new ArgumentNullException("comparison");
            }
            this.comparison = comparison;
        }

        public int Compare(T x, T y)
        {
            return this.comparison(x, y);
        }
    }
}
