/*
 * Two vectors are almost equal when every coordinate differs by less than
 * GeometryConstants.VERTEX_EPSILON; this drives vertex deduplication in Vector3Dictionary.
 */
using System;
using System.Numerics;

namespace Assemble.Public.Data.Geometry
{
    public static class Vector3Extensions
    {
        public static bool AlmostEqual(this Vector3 first, Vector3 second)
        {
            return Math.Abs(first.X - second.X) < GeometryConstants.VERTEX_EPSILON
                && Math.Abs(first.Y - second.Y) < GeometryConstants.VERTEX_EPSILON
                && Math.Abs(first.Z - second.Z) < GeometryConstants.VERTEX_EPSILON;
        }
    }
}
