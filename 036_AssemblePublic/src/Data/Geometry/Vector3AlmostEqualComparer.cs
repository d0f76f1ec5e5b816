/*
 * Equality comparer that treats vectors as equal when AlmostEqual holds. It hashes a string of
 * each coordinate rounded to nine decimals in invariant culture.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Globalization;

namespace Assemble.Public.Data.Geometry
{
    public class Vector3AlmostEqualComparer : IEqualityComparer<Vector3>
    {
        public bool Equals(Vector3 p, Vector3 q)
        {
            return p.AlmostEqual(q);
        }

        public int GetHashCode(Vector3 p)
        {
            // Round the values to a set precision first
            var str = DoubleString(p.X) + "," + DoubleString(p.Y) + "," + DoubleString(p.Z);

            return str.GetHashCode();
        }

        /// <summary>
        /// Example: 1.5f becomes "1.5", while 0.1f, widened to double, becomes "0.100000001".
        /// </summary>
        private static string DoubleString(double a)
        {
            return a.ToString("0.#########", CultureInfo.InvariantCulture);
        }
    }
}
