/*
 * A matrix counts as affine when its fourth column (M14, M24, M34, M44) is 0, 0, 0, 1 within 1e-9;
 * GeometryWriter then writes only 12 floats for it.
 */
using System;
using System.Numerics;

namespace Assemble.Public.Data.Geometry
{
    public static class Matrix4x4Extensions
    {
        public static bool IsAffine(this Matrix4x4 matrix)
        {
            return Math.Abs(matrix.M14 - 0f) < 1e-9
                && Math.Abs(matrix.M24 - 0f) < 1e-9
                && Math.Abs(matrix.M34 - 0f) < 1e-9
                && Math.Abs(matrix.M44 - 1f) < 1e-9;
        }
    }
}
