/*
 * Collects triangles from AutoCAD shells and grid meshes into one mesh builder, in Assemble's
 * geometry types. Every point passes through the current transform on a push/pop stack and is then
 * shifted by an optional XY offset. Faces with a different colour go to a different material face
 * in the builder. After extraction, Definition wraps the built mesh in a GeometryDefinition.
 * PushTransform and PopTransform calls should pair up so that later points use the right
 * transform.
 */
using System;
using System.Linq;
using Assemble.Public.Data.Geometry;
using Autodesk.AutoCAD.Geometry;
using NLog;
using Assemble.Publisher.AutoCAD.Wrappers;
using AcadColor = Autodesk.AutoCAD.Colors.Color;
using Color = Assemble.Public.Data.Geometry.Color;

namespace Assemble.Publisher.AutoCAD
{
    public class AcadGeometry
    {
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Mid grey, used when a shell or mesh is added without a colour.
        /// </summary>
        private static readonly Color DefaultColor = Color.FromRgba(0x7f, 0x7f, 0x7f, 0xff);

        private readonly Matrix3dStack _transform;

        private MeshBuilder _meshes;
        private GeometryDefinition _geometry;
        private double _xOffset;
        private double _yOffset;

        public AcadGeometry(int geometryId, double xOffset, double yOffset)
            : this(geometryId, Matrix3d.Identity)
        {
            // Only xOffset is tested for NaN. When it is NaN, both offsets keep their default of
            // zero.
            if(!double.IsNaN(xOffset))
            {
                this._xOffset = xOffset;
                this._yOffset = yOffset;
            }
        }

        public AcadGeometry(int geometryId, Matrix3d instanceTransform)
        {
            GeometryId = geometryId;
            _transform = new Matrix3dStack(instanceTransform);
        }

        public int GeometryId { get; set; }

        public int TriangleCount { get; private set; }
        public bool HasGeometry => TriangleCount > 0;

        public GeometryDefinition Definition         // Build Geometry Instance after extraction of meshes is complete..
        {
            get
            {
                // Built on the first read that finds a mesh builder, then cached and returned as
                // is. It stays null if no shell or mesh was ever added.
                if(_meshes != null && _geometry == null)
                {
                    _geometry = new GeometryDefinition();
                    _geometry.Renderables.Add(_meshes.Build());
                }
                return _geometry;
            }
        }

        public Matrix3d Transform => _transform.Current;

        public void PushTransform(Matrix3d matrix)
        {
            _transform.Push(matrix);
            Logger.Trace($"Push Goem Transform: {Transform}");
        }

        public void PopTransform()
        {
            _transform.Pop();
            Logger.Trace($"Pop Goem Transform: {Transform}");
        }

        /// <summary>
        /// faces is AutoCAD's facet list: a vertex count, then that many indexes into points,
        /// repeated. Only triangles and quads produce triangles. Other counts are logged and
        /// skipped.
        /// </summary>
        public void AddShell(Point3dCollection points, IntegerCollection faces, AcadColor acadColor = null)
        {
            SetOrCreateMeshFace(acadColor);

            for(int i = 0; i < faces.Count; i++)
            {
                // The sign of the count is dropped, so only its size matters here.
                int vertexCount = Math.Abs(faces[i]);

                if(vertexCount == 3)
                {
                    AddTriangle(points[(faces[i + 1])], points[faces[i + 2]], points[faces[i + 3]]);
                }
                else if(vertexCount == 4)
                {
                    // A quad a,b,c,d is split along its a–c diagonal into (a,b,c) and (a,c,d).
                    AddTriangle(points[faces[i + 1]], points[faces[i + 2]], points[faces[i + 3]]);
                    AddTriangle(points[faces[i + 1]], points[faces[i + 3]], points[faces[i + 4]]);
                }
                else
                {
                    Logger.Warn("[GEOM] MORE THAN 4 VERTICES IN FACE?? " + vertexCount.ToString());
                }

                // This steps past the indexes, and the loop's i++ lands on the next count. For
                // faces [4,0,1,4,3], i goes 0, then 4, then 5, which ends the loop.
                i += vertexCount;
            }
        }

        public void AddMesh(int rows, int columns, Point3dCollection points, AcadColor color)
        {
            // A rows × columns grid needs one point per node. Too few points throws; extra points
            // are only logged.
            var expectedPointCount =  (rows * columns);
            if(points.Count != expectedPointCount)
            {
                if(points.Count < expectedPointCount)
                {
                    throw new ArgumentException($"Mesh needs at least {expectedPointCount} points from AutoCAD: {points.Count}");
                }
                Logger.Warn($"Expected {expectedPointCount} points from AutoCAD: {points.Count}");
            }

            Logger.Trace($"[GEOM] MESH: R={rows} C=${columns}");

            var mesh = new AcadMesh(rows, columns);

            // The quad facet list from AcadMesh is fed through AddShell, so mesh quads split into
            // triangles the same way.
            AddShell(points, mesh.Faces, color);
        }

        private void SetOrCreateMeshFace(AcadColor acadColor)
        {
            // A null AutoCAD colour falls back to DefaultColor.
            var color = ToAssemble(acadColor) ?? DefaultColor;

            // The first call creates the builder with this colour's material. Later calls switch
            // faces through SetCurrentFace, and a new face is added only when that returns false.
            if(_meshes == null)
            {
                var material = new Material
                {
                    Color = color
                };
                _meshes = new MeshBuilder(material);
            }
            else
            {
                if(!_meshes.SetCurrentFace(color))
                {
                    _meshes.AddFace(new Material { Color = color });
                }
            }
        }

        private static Color ToAssemble(AcadColor acadColor)
        {
            if(acadColor != null)
            {
                // Only RGB is taken from the AutoCAD colour; alpha is always 255.
                return Assemble.Public.Data.Geometry.Color.FromRgba(acadColor.ColorValue.R, acadColor.ColorValue.G, acadColor.ColorValue.B, 255);
            }

            return null;
        }

        public override string ToString()
        {
            return !HasGeometry ? "(no geometry extracted)" : $"{TriangleCount} Triangles";
        }

        private void AddTriangle(Point3d p1, Point3d p2, Point3d p3)
        {
            _meshes.AddTriangle(ToAssemble(TransformPoint(p1)), ToAssemble(TransformPoint(p2)), ToAssemble(TransformPoint(p3)));
            TriangleCount++;
        }

        internal Point3d TransformPoint(Point3d point)
        {
            // The point goes through the current stack transform first, and then the offset is
            // subtracted. With an identity transform and offsets (100, 200), (105, 210, 0) becomes
            // (5, 10, 0).
            return point.TransformBy(Transform).Subtract(new Vector3d(this._xOffset, this._yOffset, 0));
        }

        private System.Numerics.Vector3 ToAssemble(Point3d acadPoint)
        {
            // Each coordinate is narrowed from double to float.
            var x = (float)acadPoint.X;
            var y = (float)acadPoint.Y;
            var z = (float)acadPoint.Z;

            return new System.Numerics.Vector3(x, y, z);
        }
    }
}
