/*
 * Collects AutoCAD shell and grid-mesh faces as triangles for one geometry id, turning each point
 * through a stack of transforms and an optional XY offset into a float vector. Faces are grouped
 * by colour in a MeshBuilder, which is created by the first added shell. That builder is built
 * into a GeometryDefinition when Definition is first read. Callers push and pop transforms around
 * nested content, so points added in between use the stack's current matrix.
 */
using System;
using System.Numerics;
using Assemble.Public.Data.Geometry;
using Assemble.Publisher.AutoCAD.Wrappers;
using Autodesk.AutoCAD.Geometry;
using NLog;
using Color = Autodesk.AutoCAD.Colors.Color;

namespace Assemble.Publisher.AutoCAD
{
    public class AcadGeometry
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private Matrix3dStack _transform;
        private MeshBuilder _meshes;
        private static readonly Public.Data.Geometry.Color DefaultColor = Public.Data.Geometry.Color.FromRgba(127, 127, 127, 255);
        private GeometryDefinition _geometry;
        private double _xOffset;
        private double _yOffset;

        /// <summary>
        /// A NaN xOffset turns the offset off: both offsets stay 0, and yOffset is then ignored
        /// even if it holds a number.
        /// </summary>
        public AcadGeometry(int geometryId, double xOffset, double yOffset) : this(geometryId, Matrix3d.Identity)
        {
            if (!double.IsNaN(xOffset))
            {
                _xOffset = xOffset;
                _yOffset = yOffset;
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

        /// <summary>
        /// Null until a shell has been added. The definition is built and cached on the first read,
        /// so triangles added after that read are not in the returned definition.
        /// </summary>
        public GeometryDefinition Definition
        {
            get
            {
                if (_meshes != null && _geometry == null)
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
            Logger.Trace($@"Push Goem Transform: {Transform}");
        }

        public void PopTransform()
        {
            _transform.Pop();
            Logger.Trace($@"Pop Goem Transform: {Transform}");
        }

        /// <summary>
        /// Each face in faces is a vertex count followed by that many indices into points, and the
        /// count's sign is dropped. Triangles are added as they are, and quads are split along the
        /// first-to-third diagonal into two triangles. Other counts are logged and skipped. All
        /// faces of one call share the material chosen by SetOrCreateMeshFace.
        /// </summary>
        public void AddShell(Point3dCollection points, IntegerCollection faces, Color acadColor = null)
        {
            SetOrCreateMeshFace(acadColor);

            for (int i = 0; i < faces.Count; i++)
            {
                var count = Math.Abs(faces[i]);

                if (count == 3)
                {
                    AddTriangle(points[faces[i + 1]], points[faces[i + 2]], points[faces[i + 3]]);
                }
                else if (count == 4)
                {
                    AddTriangle(points[faces[i + 1]], points[faces[i + 2]], points[faces[i + 3]]);
                    AddTriangle(points[faces[i + 1]], points[faces[i + 3]], points[faces[i + 4]]);
                }
                else
                {
                    Logger.Warn(@"[GEOM] MORE THAN 4 VERTICES IN FACE?? " + count);
                }

                // Skips this face's indices. With the loop's own increment, i lands on the next
                // face's count; for example, from 0 past a quad, i reaches 5.
                i += count;
            }
        }

        /// <summary>
        /// Points are expected row by row, rows*columns of them. For example, 3 rows by 4 columns
        /// need 12 points and give 2*3 quads, which makes 12 triangles. Fewer points throw, and
        /// extra points are logged and left unused.
        /// </summary>
        public void AddMesh(int rows, int columns, Point3dCollection points, Color color)
        {
            var expectedCount = rows * columns;
            if (points.Count != expectedCount)
            {
                if (points.Count < expectedCount)
                {
                    throw new ArgumentException($@"Mesh needs at least {expectedCount} points from AutoCAD: {points.Count}");
                }

                Logger.Warn($@"Expected {expectedCount} points from AutoCAD: {points.Count}");
            }

            Logger.Trace($@"[GEOM] MESH: R={rows} C=${columns}");
            var mesh = new AcadMesh(rows, columns);
            AddShell(points, mesh.Faces, color);
        }

        /// <summary>
        /// A null colour falls back to mid grey. The first call creates the builder with that
        /// colour's material. Later calls switch the current face by colour, and they add a new
        /// material face when SetCurrentFace returns false.
        /// </summary>
        private void SetOrCreateMeshFace(Color acadColor)
        {
            var color = ToAssemble(acadColor);
            color = color ?? DefaultColor;

            if (_meshes == null)
            {
                var material = new Material
                {
                    Color = color
                };

                _meshes = new MeshBuilder(material);
                return;
            }

            if (!_meshes.SetCurrentFace(color))
            {
                _meshes.AddFace(new Material
                {
                    Color = color
                });
            }
        }

        private static Public.Data.Geometry.Color ToAssemble(Color acadColor)
        {
            // Only RGB is taken from AutoCAD; alpha is fixed at 255.
            return acadColor == null ? null : Public.Data.Geometry.Color.FromRgba(acadColor.ColorValue.R, acadColor.ColorValue.G, acadColor.ColorValue.B, 255);
        }

        public override string ToString()
        {
            if (!HasGeometry)
            {
                return "(no geometry extracted)";
            }

            return $"{TriangleCount} Triangles";
        }

        private void AddTriangle(Point3d p1, Point3d p2, Point3d p3)
        {
            _meshes.AddTriangle(ToAssemble(TransformPoint(p1)), ToAssemble(TransformPoint(p2)), ToAssemble(TransformPoint(p3)));
            TriangleCount++;
        }

        /// <summary>
        /// The offset is subtracted after the transform, so it shifts the result in the transformed
        /// space rather than the source coordinates.
        /// </summary>
        internal Point3d TransformPoint(Point3d point) => point.TransformBy(Transform).Subtract(new Vector3d(_xOffset, _yOffset, 0));

        private Vector3 ToAssemble(Point3d acadPoint)
        {
            // Doubles are narrowed to float, so large coordinates lose precision; subtracting the
            // offset first keeps values smaller.
            var x = (float)acadPoint.X;
            var y = (float)acadPoint.Y;
            var z = (float)acadPoint.Z;
            return new Vector3(x, y, z);
        }
    }
}
