/*
 * Builds an IEqualityComparer<T> from an equality delegate and a hash delegate. They are supplied
 * either to the constructor or as properties after the parameterless constructor.
 */
using System;
using System.Collections.Generic;

namespace Assemble.Common.Utility
{
    public class GenericEqualityComparer<T> : IEqualityComparer<T>
    {
        public Func<T, T, bool> EqualsFunc { get; set; }

        public Func<T, int> HashCodeFunc { get; set; }

        public GenericEqualityComparer()
        {
        }

        public GenericEqualityComparer(Func<T, T, bool> compareFunction, Func<T, int> hashFunction)
        {
            EqualsFunc = compareFunction;
            HashCodeFunc = hashFunction;
        }

        /// <summary>
        /// Both delegates must be set before use, and equal items must hash alike for dictionary
        /// and set lookups to work.
        /// </summary>
        public bool Equals(T x, T y)
        {
            return EqualsFunc(x, y);
        }

        public int GetHashCode(T obj)
        {
            return this.HashCodeFunc(obj);
        }
    }
}
