// A stand-in for the AutoCAD geometry types (AcDbMgd, Autodesk.AutoCAD.Geometry), written from the callers in the
// AutoCAD and CADWorx plug-ins. Matrices act on column vectors, as in the host: p' = M * p.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.Geometry
{
    public class Tolerance
    {
        public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
        public double EqualVector { get; }
        public double EqualPoint { get; }
        public static Tolerance Global { get; } = new Tolerance(1e-10, 1e-10);
    }

    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public double Length => Math.Sqrt(X * X + Y * Y);
    }

    /// <summary>
    /// Scale3d is empty here, as is Matrix2d, unlike AutoCAD, where Scale3d carries X, Y and Z
    /// scale factors and Matrix2d a full 2D transform matrix.
    /// </summary>
    public struct Scale3d { }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Point3d TransformBy(Matrix3d m) => m.Apply(X, Y, Z, 1);
        public Point3d Subtract(Vector3d v) => new Point3d(X - v.X, Y - v.Y, Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public override string ToString() => $"({X},{Y},{Z})";
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3d MultiplyBy(double factor) => new Vector3d(X * factor, Y * factor, Z * factor);
        public override string ToString() => $"({X},{Y},{Z})";
    }

    public struct Matrix2d { }

    public struct Extents2d
    {
        public Extents2d(double minX, double minY, double maxX, double maxY) { MinPoint = new Point2d(minX, minY); MaxPoint = new Point2d(maxX, maxY); }
        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }
    }

    public struct Matrix3d
    {
        private readonly double[] _m; // row-major 4x4; null is the identity

        public Matrix3d(double[] data)
        {
            if (data == null || data.Length != 16) throw new ArgumentException("16 values expected");
            _m = (double[])data.Clone();
        }

        public double this[int row, int column] => _m == null ? (row == column ? 1.0 : 0.0) : _m[row * 4 + column];

        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        // The plane's x axis follows the arbitrary axis rule: world Y (near-vertical normal) or world Z crossed with it.
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            var n = normal.MultiplyBy(1 / normal.Length);
            var w = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? new Vector3d(0, 1, 0) : new Vector3d(0, 0, 1);
            var x = new Vector3d(w.Y * n.Z - w.Z * n.Y, w.Z * n.X - w.X * n.Z, w.X * n.Y - w.Y * n.X);
            x = x.MultiplyBy(1 / x.Length);
            var y = new Vector3d(n.Y * x.Z - n.Z * x.Y, n.Z * x.X - n.X * x.Z, n.X * x.Y - n.Y * x.X);
            return new Matrix3d(new double[] { x.X, y.X, n.X, 0, x.Y, y.Y, n.Y, 0, x.Z, y.Z, n.Z, 0, 0, 0, 0, 1 });
        }

        public static Matrix3d Scaling(double s, Point3d c) =>
            new Matrix3d(new double[] { s, 0, 0, c.X * (1 - s), 0, s, 0, c.Y * (1 - s), 0, 0, s, c.Z * (1 - s), 0, 0, 0, 1 });

        public Vector3d Translation => new Vector3d(this[0, 3], this[1, 3], this[2, 3]);

        public Matrix3d PostMultiplyBy(Matrix3d right)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i * 4 + j] += this[i, k] * right[k, j];
            return new Matrix3d(r);
        }

        public double GetScale() => new Vector3d(this[0, 0], this[1, 0], this[2, 0]).Length;

        public Matrix3d Inverse()
        {
            // Gauss-Jordan elimination with partial pivoting.
            var a = new double[4, 8];
            for (int i = 0; i < 4; i++) { for (int j = 0; j < 4; j++) a[i, j] = this[i, j]; a[i, i + 4] = 1; }
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int i = c + 1; i < 4; i++) if (Math.Abs(a[i, c]) > Math.Abs(a[p, c])) p = i;
                if (Math.Abs(a[p, c]) < 1e-300) throw new InvalidOperationException("Matrix is singular");
                for (int j = 0; j < 8; j++) { var t = a[c, j]; a[c, j] = a[p, j]; a[p, j] = t; }
                var d = a[c, c];
                for (int j = 0; j < 8; j++) a[c, j] /= d;
                for (int i = 0; i < 4; i++)
                {
                    if (i == c) continue;
                    var f = a[i, c];
                    for (int j = 0; j < 8; j++) a[i, j] -= f * a[c, j];
                }
            }
            var r = new double[16];
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) r[i * 4 + j] = a[i, j + 4];
            return new Matrix3d(r);
        }

        public bool IsEqualTo(Matrix3d other) => IsEqualTo(other, Tolerance.Global);

        public bool IsEqualTo(Matrix3d other, Tolerance tolerance)
        {
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    if (Math.Abs(this[i, j] - other[i, j]) > tolerance.EqualPoint) return false;
            return true;
        }

        internal Point3d Apply(double x, double y, double z, double w) =>
            new Point3d(this[0, 0] * x + this[0, 1] * y + this[0, 2] * z + this[0, 3] * w,
                this[1, 0] * x + this[1, 1] * y + this[1, 2] * z + this[1, 3] * w,
                this[2, 0] * x + this[2, 1] * y + this[2, 2] * z + this[2, 3] * w);

        public override string ToString()
        {
            var m = this;
            return "(" + string.Join(",", Enumerable.Range(0, 4).Select(r => "(" + string.Join(",", Enumerable.Range(0, 4).Select(c => m[r, c])) + ")")) + ")";
        }
    }

    public class Point3dCollection : List<Point3d>
    {
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] points) : base(points) { }
    }

    public class IntegerCollection : List<int>
    {
        public IntegerCollection() { }
        public IntegerCollection(int[] values) : base(values) { }
    }

    public class Vector3dCollection : List<Vector3d> { }
    public class IntPtrCollection : List<IntPtr> { }
    public class UInt32Collection : List<uint> { }
    public abstract class Curve2d { }
    public class Curve2dCollection : List<Curve2d> { }
    public abstract class Curve3d { }
}
