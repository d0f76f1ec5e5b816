// A stand-in for the RevitAPI geometry (Autodesk.Revit.DB), written from the callers in the Revit add-in:
// meshes, faces, solids, instances and transforms held in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static XYZ Zero { get; } = new XYZ(0, 0, 0);
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public class Transform : APIObject
    {
        public Transform(XYZ basisX, XYZ basisY, XYZ basisZ, XYZ origin)
        {
            BasisX = basisX;
            BasisY = basisY;
            BasisZ = basisZ;
            Origin = origin;
        }

        public static Transform Identity => new Transform(new XYZ(1, 0, 0), new XYZ(0, 1, 0), new XYZ(0, 0, 1), XYZ.Zero);
        public static Transform CreateTranslation(XYZ vector) => new Transform(new XYZ(1, 0, 0), new XYZ(0, 1, 0), new XYZ(0, 0, 1), vector);
        public XYZ BasisX { get; }
        public XYZ BasisY { get; }
        public XYZ BasisZ { get; }
        public XYZ Origin { get; }

        public bool IsIdentity => Same(BasisX, 1, 0, 0) && Same(BasisY, 0, 1, 0) && Same(BasisZ, 0, 0, 1) && Same(Origin, 0, 0, 0);
        /// <summary>
        /// Tests only that the three basis vectors are pairwise orthogonal within 1e-9. Revit's
        /// conformal test also needs them to have equal length, so a transform that scales two axes
        /// differently counts as conformal here but not in Revit.
        /// </summary>
        public bool IsConformal => Math.Abs(Dot(BasisX, BasisY)) < 1e-9 && Math.Abs(Dot(BasisY, BasisZ)) < 1e-9 && Math.Abs(Dot(BasisX, BasisZ)) < 1e-9;

        public XYZ OfVector(XYZ v) => new XYZ(
            BasisX.X * v.X + BasisY.X * v.Y + BasisZ.X * v.Z,
            BasisX.Y * v.X + BasisY.Y * v.Y + BasisZ.Y * v.Z,
            BasisX.Z * v.X + BasisY.Z * v.Y + BasisZ.Z * v.Z);

        public XYZ OfPoint(XYZ p)
        {
            var v = OfVector(p);
            return new XYZ(v.X + Origin.X, v.Y + Origin.Y, v.Z + Origin.Z);
        }

        public Transform Multiply(Transform right) =>
            new Transform(OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ), OfPoint(right.Origin));

        public Transform Inverse
        {
            get
            {
                double a = BasisX.X, b = BasisY.X, c = BasisZ.X, d = BasisX.Y, e = BasisY.Y, f = BasisZ.Y, g = BasisX.Z, h = BasisY.Z, i = BasisZ.Z;
                var det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
                var inv = new Transform(
                    new XYZ((e * i - f * h) / det, (f * g - d * i) / det, (d * h - e * g) / det),
                    new XYZ((c * h - b * i) / det, (a * i - c * g) / det, (b * g - a * h) / det),
                    new XYZ((b * f - c * e) / det, (c * d - a * f) / det, (a * e - b * d) / det),
                    XYZ.Zero);
                var o = inv.OfVector(Origin);
                return new Transform(inv.BasisX, inv.BasisY, inv.BasisZ, new XYZ(-o.X, -o.Y, -o.Z));
            }
        }

        private static double Dot(XYZ a, XYZ b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        private static bool Same(XYZ p, double x, double y, double z) => Math.Abs(p.X - x) < 1e-9 && Math.Abs(p.Y - y) < 1e-9 && Math.Abs(p.Z - z) < 1e-9;
    }

    public class Options : APIObject
    {
        public ViewDetailLevel DetailLevel { get; set; }
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
    }

    public class GeometryObject : APIObject
    {
        public int Id { get; set; }
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
        public bool IsElementGeometry { get; set; } = true;
        /// <summary>
        /// Returns the object unchanged, so a GeometryInstance nested in a GeometryElement keeps
        /// its own transform through GetTransformed in this stub, whereas Revit applies the outer
        /// transform to nested instances too.
        /// </summary>
        internal virtual GeometryObject Transformed(Transform transform) => this;
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objects;
        public GeometryElement(IEnumerable<GeometryObject> objects) => _objects = objects.ToList();
        public GeometryElement GetTransformed(Transform transform) => new GeometryElement(_objects.Select(o => o.Transformed(transform)));
        internal override GeometryObject Transformed(Transform transform) => GetTransformed(transform);
        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SymbolGeometryId
    {
        internal SymbolGeometryId(ElementId symbolId) => SymbolId = symbolId;
        public ElementId SymbolId { get; }
    }

    public class GeometryInstance : GeometryObject
    {
        public GeometryInstance(GeometryElement symbolGeometry, Transform transform, ElementId symbolId)
        {
            SymbolGeometry = symbolGeometry;
            Transform = transform;
            _symbolId = symbolId;
        }

        private readonly ElementId _symbolId;
        public GeometryElement SymbolGeometry { get; }
        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() => SymbolGeometry;
        public GeometryElement GetInstanceGeometry() => SymbolGeometry.GetTransformed(Transform);
        public SymbolGeometryId GetSymbolGeometryId() => new SymbolGeometryId(_symbolId);
    }

    public class MeshTriangle : APIObject
    {
        private readonly XYZ[] _vertices;
        internal MeshTriangle(XYZ[] vertices) => _vertices = vertices;
        public XYZ get_Vertex(int index) => _vertices[index];
    }

    public class Mesh : GeometryObject
    {
        private readonly List<XYZ[]> _triangles;
        public Mesh(IEnumerable<XYZ[]> triangles, ElementId materialElementId = null)
        {
            _triangles = triangles.ToList();
            MaterialElementId = materialElementId ?? ElementId.InvalidElementId;
        }

        public ElementId MaterialElementId { get; }
        public int NumTriangles => _triangles.Count;
        public MeshTriangle get_Triangle(int index) => new MeshTriangle(_triangles[index]);

        internal override GeometryObject Transformed(Transform transform) =>
            new Mesh(_triangles.Select(t => t.Select(transform.OfPoint).ToArray()), MaterialElementId) { GraphicsStyleId = GraphicsStyleId };
    }

    public class Face : GeometryObject
    {
        private readonly Mesh _mesh;
        public Face(Mesh mesh) => _mesh = mesh;
        public ElementId MaterialElementId => _mesh.MaterialElementId;
        public Mesh Triangulate() => _mesh;
        /// <summary>
        /// The level of detail is ignored and the stored mesh comes back as it is; in Revit the
        /// value, from 0 to 1, changes how finely the face is triangulated.
        /// </summary>
        public Mesh Triangulate(double levelOfDetail) => _mesh;
        internal override GeometryObject Transformed(Transform transform) => new Face((Mesh)_mesh.Transformed(transform));
    }

    public class FaceArray : List<Face>
    {
        public bool IsEmpty => Count == 0;
    }

    public class Solid : GeometryObject
    {
        public FaceArray Faces { get; } = new FaceArray();

        internal override GeometryObject Transformed(Transform transform)
        {
            var solid = new Solid { GraphicsStyleId = GraphicsStyleId };
            solid.Faces.AddRange(Faces.Select(f => (Face)f.Transformed(transform)));
            return solid;
        }
    }
}
