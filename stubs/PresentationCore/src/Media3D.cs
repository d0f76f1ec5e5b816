// A stand-in for System.Windows.Media.Media3D of WPF's PresentationCore (not in Mono), written from the callers in
// 024/021: Matrix3D (row vectors, translation in OffsetX/Y/Z), Point3D, Vector3D, with WPF's arithmetic.
using System;

namespace System.Windows.Media.Media3D
{
    /// <summary>
    /// With no ToString override this prints the type name, where WPF formats the three components.
    /// </summary>
    public struct Vector3D
    {
        public Vector3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public static Vector3D operator *(Vector3D v, double s) => new Vector3D(v.X * s, v.Y * s, v.Z * s);
        public static Vector3D operator +(Vector3D a, Vector3D b) => new Vector3D(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3D operator -(Vector3D a, Vector3D b) => new Vector3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    }

    public struct Point3D
    {
        public Point3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Vector3D operator -(Point3D a, Point3D b) => new Vector3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3D operator +(Point3D p, Vector3D v) => new Point3D(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        /// <summary>
        /// Always joins with a comma while the numbers use the current culture, so under a decimal
        /// comma the text is ambiguous; WPF uses a semicolon as the separator there.
        /// </summary>
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Matrix3D
    {
        private bool _set;
        private double _m11, _m12, _m13, _m14, _m21, _m22, _m23, _m24, _m31, _m32, _m33, _m34, _m41, _m42, _m43, _m44;

        public Matrix3D(double m11, double m12, double m13, double m14, double m21, double m22, double m23, double m24,
            double m31, double m32, double m33, double m34, double offsetX, double offsetY, double offsetZ, double m44)
        {
            _set = true;
            _m11 = m11; _m12 = m12; _m13 = m13; _m14 = m14;
            _m21 = m21; _m22 = m22; _m23 = m23; _m24 = m24;
            _m31 = m31; _m32 = m32; _m33 = m33; _m34 = m34;
            _m41 = offsetX; _m42 = offsetY; _m43 = offsetZ; _m44 = m44;
        }

        // default(Matrix3D) is the identity, as in WPF.
        private void Fill() { if (!_set) this = Identity; }

        public static Matrix3D Identity => new Matrix3D(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);

        public double M11 { get { Fill(); return _m11; } set { Fill(); _m11 = value; } }
        public double M12 { get { Fill(); return _m12; } set { Fill(); _m12 = value; } }
        public double M13 { get { Fill(); return _m13; } set { Fill(); _m13 = value; } }
        public double M14 { get { Fill(); return _m14; } set { Fill(); _m14 = value; } }
        public double M21 { get { Fill(); return _m21; } set { Fill(); _m21 = value; } }
        public double M22 { get { Fill(); return _m22; } set { Fill(); _m22 = value; } }
        public double M23 { get { Fill(); return _m23; } set { Fill(); _m23 = value; } }
        public double M24 { get { Fill(); return _m24; } set { Fill(); _m24 = value; } }
        public double M31 { get { Fill(); return _m31; } set { Fill(); _m31 = value; } }
        public double M32 { get { Fill(); return _m32; } set { Fill(); _m32 = value; } }
        public double M33 { get { Fill(); return _m33; } set { Fill(); _m33 = value; } }
        public double M34 { get { Fill(); return _m34; } set { Fill(); _m34 = value; } }
        public double OffsetX { get { Fill(); return _m41; } set { Fill(); _m41 = value; } }
        public double OffsetY { get { Fill(); return _m42; } set { Fill(); _m42 = value; } }
        public double OffsetZ { get { Fill(); return _m43; } set { Fill(); _m43 = value; } }
        public double M44 { get { Fill(); return _m44; } set { Fill(); _m44 = value; } }

        public bool IsIdentity => this == Identity;

        private double[] ToArray() => new[] { M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, OffsetX, OffsetY, OffsetZ, M44 };

        private static Matrix3D FromArray(double[] a) =>
            new Matrix3D(a[0], a[1], a[2], a[3], a[4], a[5], a[6], a[7], a[8], a[9], a[10], a[11], a[12], a[13], a[14], a[15]);

        public static Matrix3D Multiply(Matrix3D left, Matrix3D right)
        {
            double[] a = left.ToArray(), b = right.ToArray(), r = new double[16];
            for (var i = 0; i < 4; i++)
                for (var j = 0; j < 4; j++)
                    for (var k = 0; k < 4; k++)
                        r[i * 4 + j] += a[i * 4 + k] * b[k * 4 + j];
            return FromArray(r);
        }

        public static Matrix3D operator *(Matrix3D left, Matrix3D right) => Multiply(left, right);
        public static bool operator ==(Matrix3D a, Matrix3D b) => a.ToArray().AsSpanEquals(b.ToArray());
        public static bool operator !=(Matrix3D a, Matrix3D b) => !(a == b);
        public override bool Equals(object o) => o is Matrix3D m && this == m;
        public override int GetHashCode() => OffsetX.GetHashCode() ^ M11.GetHashCode();

        public void Append(Matrix3D matrix) => this = this * matrix;
        public void Prepend(Matrix3D matrix) => this = matrix * this;

        public void Scale(Vector3D scale) => Append(new Matrix3D(scale.X, 0, 0, 0, 0, scale.Y, 0, 0, 0, 0, scale.Z, 0, 0, 0, 0, 1));
        public void Translate(Vector3D offset) => Append(new Matrix3D(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, offset.X, offset.Y, offset.Z, 1));

        public Point3D Transform(Point3D p)
        {
            var x = p.X * M11 + p.Y * M21 + p.Z * M31 + OffsetX;
            var y = p.X * M12 + p.Y * M22 + p.Z * M32 + OffsetY;
            var z = p.X * M13 + p.Y * M23 + p.Z * M33 + OffsetZ;
            var w = p.X * M14 + p.Y * M24 + p.Z * M34 + M44;
            return w == 1 ? new Point3D(x, y, z) : new Point3D(x / w, y / w, z / w);
        }

        public Vector3D Transform(Vector3D v) =>
            new Vector3D(v.X * M11 + v.Y * M21 + v.Z * M31, v.X * M12 + v.Y * M22 + v.Z * M32, v.X * M13 + v.Y * M23 + v.Z * M33);

        public void Invert()
        {
            // Gauss-Jordan elimination with partial pivoting.
            double[] a = ToArray(), inv = Identity.ToArray();
            for (var c = 0; c < 4; c++)
            {
                var p = c;
                for (var r = c + 1; r < 4; r++) if (Math.Abs(a[r * 4 + c]) > Math.Abs(a[p * 4 + c])) p = r;
                if (a[p * 4 + c] == 0) throw new InvalidOperationException("Matrix3D is not invertible.");
                for (var k = 0; k < 4; k++)
                {
                    (a[c * 4 + k], a[p * 4 + k]) = (a[p * 4 + k], a[c * 4 + k]);
                    (inv[c * 4 + k], inv[p * 4 + k]) = (inv[p * 4 + k], inv[c * 4 + k]);
                }
                var d = a[c * 4 + c];
                for (var k = 0; k < 4; k++) { a[c * 4 + k] /= d; inv[c * 4 + k] /= d; }
                for (var r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    var f = a[r * 4 + c];
                    for (var k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[c * 4 + k]; inv[r * 4 + k] -= f * inv[c * 4 + k]; }
                }
            }
            this = FromArray(inv);
        }
    }

    internal static class ArrayExtensions
    {
        public static bool AsSpanEquals(this double[] a, double[] b)
        {
            for (var i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }
}
