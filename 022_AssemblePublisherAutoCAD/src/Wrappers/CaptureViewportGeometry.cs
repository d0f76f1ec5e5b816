/*
 * Acts as an AutoCAD viewport geometry sink that records meshes and shells into an AcadGeometry
 * instead of displaying them. Draw copies layer and colour from each entity into the shared
 * EntityTraits, then has the drawable draw itself through ViewportDraw. Only Mesh and Shell record
 * anything, coloured by EntityTraits.EffectiveColor; every other primitive returns true and
 * discards its input. Model, orientation, position and scale pushes each push one matrix onto
 * Geometry and PopModelTransform pops one, so Geometry and ViewportDraw must be assigned before
 * drawing starts.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using NLog;
using DrawEntity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    internal class CaptureViewportGeometry : ViewportGeometry
    {
        /// <summary>
        /// Read only by WorldToModelTransform; pushes and pops on Geometry do not change it.
        /// </summary>
        public Matrix3d Transform { get; set; } = Matrix3d.Identity;

        public CaptureViewportGeometry(CustomEntityTraits entityTraits)
        {
            EntityTraits = entityTraits;
        }

        /// <summary>
        /// The same traits object is written by Draw and read by Mesh and Shell, so captured colour
        /// follows the most recently drawn entity, even after a nested draw has returned.
        /// </summary>
        public CustomEntityTraits EntityTraits { get; }

        /// <summary>
        /// Handed unchanged to each drawable in Draw, so it must be set before drawing.
        /// </summary>
        public Autodesk.AutoCAD.GraphicsInterface.ViewportDraw ViewportDraw { get; set; }

        /// <summary>
        /// Mesh, Shell and every transform push and pop dereference this, so it must be assigned
        /// before any drawing.
        /// </summary>
        public AcadGeometry Geometry { get; set; }

        /// <summary>
        /// Device-context and eye-space primitives, like the other non-surface primitives below,
        /// report true without recording anything.
        /// </summary>
        public override bool DeviceContextPolygon(Autodesk.AutoCAD.Geometry.Point3dCollection points)
        {
            return true;
        }

        public override bool DeviceContextPolyline(Autodesk.AutoCAD.Geometry.Point3dCollection points)
        {
            return true;
        }

        public override bool DeviceContextRasterImage(
            Autodesk.AutoCAD.Geometry.Point3d origin,
            Autodesk.AutoCAD.Geometry.Vector3d u,
            Autodesk.AutoCAD.Geometry.Vector3d v,
            Autodesk.AutoCAD.Geometry.Matrix2d pixel,
            ObjectId entityId,
            Autodesk.AutoCAD.GraphicsInterface.ImageOrg imageOrg,
            int imageWidth,
            int imageHeight,
            short imageColorDepth,
            bool transparency,
            Autodesk.AutoCAD.GraphicsInterface.ImageSource source,
            Autodesk.AutoCAD.Geometry.Vector3d unRotated,
            Autodesk.AutoCAD.GraphicsInterface.ImageOrg originalImage,
            Autodesk.AutoCAD.Geometry.Matrix2d unRotatedPixel,
            int unRotatedImageWidth,
            int unRotatedImageHeight)
        {
            return true;
        }

        public override bool PolygonEye(Autodesk.AutoCAD.Geometry.Point3dCollection points)
        {
            return true;
        }

        public override bool PolylineEye(Autodesk.AutoCAD.Geometry.Point3dCollection points)
        {
            return true;
        }

        /// <summary>
        /// Circles, arcs and curves are not captured; only mesh and shell surfaces reach Geometry.
        /// </summary>
        public override bool Circle(Autodesk.AutoCAD.Geometry.Point3d center, double radius, Autodesk.AutoCAD.Geometry.Vector3d normal)
        {
            return true;
        }

        public override bool Circle(Autodesk.AutoCAD.Geometry.Point3d firstPoint, Autodesk.AutoCAD.Geometry.Point3d secondPoint, Autodesk.AutoCAD.Geometry.Point3d thirdPoint)
        {
            return true;
        }

        public override bool CircularArc(
            Autodesk.AutoCAD.Geometry.Point3d center,
            double radius,
            Autodesk.AutoCAD.Geometry.Vector3d normal,
            Autodesk.AutoCAD.Geometry.Vector3d startVector,
            double sweepAngle,
            Autodesk.AutoCAD.GraphicsInterface.ArcType arcType)
        {
            return true;
        }

        public override bool CircularArc(
            Autodesk.AutoCAD.Geometry.Point3d start,
            Autodesk.AutoCAD.Geometry.Point3d point,
            Autodesk.AutoCAD.Geometry.Point3d endingPoint,
            Autodesk.AutoCAD.GraphicsInterface.ArcType arcType)
        {
            return true;
        }

        public override bool Draw(Autodesk.AutoCAD.GraphicsInterface.Drawable value)
        {
            // We update the traits when rendering an entity
            if (value is DrawEntity entity)
                UpdateTraits(entity);

            // Runs after the trait update, so meshes and shells emitted by value use its colours;
            // a non-entity drawable keeps the traits of the last entity, and nothing restores the
            // traits once this call returns.
            value.ViewportDraw(ViewportDraw);
            return true;
        }

        private void UpdateTraits(DrawEntity entity)
        {
            // Layer and true colour are overwritten for every entity passed to Draw.
            EntityTraits.Layer = entity.LayerId;
            EntityTraits.TrueColor = entity.EntityColor;

            // BlockRefColor changes only for block references, so it keeps the last block
            // reference's colour while later non-block entities are drawn.
            if (entity is BlockReference)
            {
                EntityTraits.BlockRefColor = entity.Color;
            }
        }

        public override bool EllipticalArc(
            Autodesk.AutoCAD.Geometry.Point3d center,
            Autodesk.AutoCAD.Geometry.Vector3d normal,
            double majorAxisLength,
            double minorAxisLength,
            double startDegreeInRads,
            double endDegreeInRads,
            double tiltDegreeInRads,
            Autodesk.AutoCAD.GraphicsInterface.ArcType arcType)
        {
            return true;
        }

        public override bool Image(
            Autodesk.AutoCAD.GraphicsInterface.ImageBGRA32 imageSource,
            Autodesk.AutoCAD.Geometry.Point3d position,
            Autodesk.AutoCAD.Geometry.Vector3d u,
            Autodesk.AutoCAD.Geometry.Vector3d v)
        {
            return true;
        }

        public override bool Image(
            Autodesk.AutoCAD.GraphicsInterface.ImageBGRA32 imageSource,
            Autodesk.AutoCAD.Geometry.Point3d position,
            Autodesk.AutoCAD.Geometry.Vector3d u,
            Autodesk.AutoCAD.Geometry.Vector3d v,
            Autodesk.AutoCAD.GraphicsInterface.TransparencyMode transparencyMode)
        {
            return true;
        }

        public override bool Mesh(
            int rows,
            int columns,
            Autodesk.AutoCAD.Geometry.Point3dCollection points,
            Autodesk.AutoCAD.GraphicsInterface.EdgeData edgeData,
            Autodesk.AutoCAD.GraphicsInterface.FaceData faceData,
            Autodesk.AutoCAD.GraphicsInterface.VertexData vertexData,
            bool bAutoGenerateNormals)
        {
            // Edge, face and vertex data and the normal flag are dropped; only the rows-by-columns
            // grid of points and the current effective colour are kept.
            Geometry.AddMesh(rows, columns, points, EntityTraits.EffectiveColor);
            return true;
        }

        /// <summary>
        /// Always identity, independent of the transforms pushed onto Geometry.
        /// </summary>
        public override Matrix3d ModelToWorldTransform => Matrix3d.Identity;

        public override bool Edge(Autodesk.AutoCAD.Geometry.Curve2dCollection e)
        {
            return true;
        }

        /// <summary>
        /// Owner-drawn content and filled polygons, with their colours and opacities, are
        /// discarded.
        /// </summary>
        public override bool OwnerDraw(
            Autodesk.AutoCAD.GraphicsInterface.GdiDrawObject gdiDrawObject,
            Autodesk.AutoCAD.Geometry.Point3d position,
            Autodesk.AutoCAD.Geometry.Vector3d u,
            Autodesk.AutoCAD.Geometry.Vector3d v)
        {
            return true;
        }

        public override bool PolyPolygon(
            Autodesk.AutoCAD.Geometry.UInt32Collection numPolygonPositions,
            Autodesk.AutoCAD.Geometry.Point3dCollection polygonPositions,
            Autodesk.AutoCAD.Geometry.UInt32Collection numPolygonPoints,
            Autodesk.AutoCAD.Geometry.Point3dCollection polygonPoints,
            Autodesk.AutoCAD.Colors.EntityColorCollection outlineColors,
            Autodesk.AutoCAD.GraphicsInterface.LinetypeCollection outlineTypes,
            Autodesk.AutoCAD.Colors.EntityColorCollection fillColors,
            Autodesk.AutoCAD.Colors.TransparencyCollection fillOpacities)
        {
            return true;
        }

        public override bool PolyPolyline(PolylineCollection polylineCollection)
        {
            return true;
        }

        public override bool Polygon(Autodesk.AutoCAD.Geometry.Point3dCollection points)
        {
            return true;
        }

        public override bool Polyline(Autodesk.AutoCAD.Geometry.Point3dCollection points, Autodesk.AutoCAD.Geometry.Vector3d normal, System.IntPtr subEntityMarker)
        {
            return true;
        }


        /// <summary>
        /// All three polyline overloads discard their input, including a database polyline given
        /// with an index range.
        /// </summary>
        public override bool Polyline(Autodesk.AutoCAD.GraphicsInterface.Polyline polylineObj)
        {
            return true;
        }

        public override bool Polyline(Autodesk.AutoCAD.DatabaseServices.Polyline value, int fromIndex, int segments)
        {
            return true;
        }

        public override bool Polypoint(
            Autodesk.AutoCAD.Geometry.Point3dCollection points,
            Autodesk.AutoCAD.Geometry.Vector3dCollection normals,
            Autodesk.AutoCAD.Geometry.IntPtrCollection subentityMarkers)
        {
            return true;
        }

        /// <summary>
        /// Nothing to pop, since PushClipBoundary pushes nothing; clip boundaries are ignored.
        /// </summary>
        public override void PopClipBoundary()
        {
        }

        /// <summary>
        /// Pops must pair with a model, orientation, position or scale push, each of which pushes
        /// onto Geometry.
        /// </summary>
        public override bool PopModelTransform()
        {
            Logger.Trace("View.PopModelTransform");
            Geometry.PopTransform();
            return true;
        }

        public override bool PushClipBoundary(ClipBoundary boundary)
        {
            return true;
        }

        /// <summary>
        /// The normal-based overload pushes the plane-to-world transform of the normal onto
        /// Geometry, so the matching pop stays balanced.
        /// </summary>
        public override bool PushModelTransform(Autodesk.AutoCAD.Geometry.Vector3d normal)
        {
            Logger.Trace($"View.PushModelTransform: {normal}");
            // PlaneToWorld maps the XY plane onto the plane through the origin with this normal;
            // it is one push, to be matched by one PopModelTransform.
            Geometry.PushTransform(Matrix3d.PlaneToWorld(normal));
            return true;
        }

        public override bool PushModelTransform(Autodesk.AutoCAD.Geometry.Matrix3d matrix)
        {
            Logger.Trace($"View.PushModelTransform: {matrix}");
            // The matrix is pushed as given, without being combined with Transform.
            Geometry.PushTransform(matrix);
            return true;
        }

        /// <summary>
        /// Orientation, position and scale pushes are logged and answered with identity; an
        /// identity is pushed onto Geometry for them so the matching pop stays balanced.
        /// </summary>
        public override Matrix3d PushOrientationTransform(OrientationBehavior behavior)
        {
            Logger.Trace($"View.PushOrientationTransform: B={behavior}");
            Geometry.PushTransform(Matrix3d.Identity);
            return Matrix3d.Identity;
        }

        public override Matrix3d PushPositionTransform(
            PositionBehavior behavior,
            Autodesk.AutoCAD.Geometry.Point3d offset)
        {
            Logger.Trace($"View.PushPositionTransform: B={behavior} O={offset}");
            // The offset is only logged; the identity push keeps pushes and pops in step.
            Geometry.PushTransform(Matrix3d.Identity);
            return Matrix3d.Identity;
        }

        public override Matrix3d PushPositionTransform(
            PositionBehavior behavior,
            Autodesk.AutoCAD.Geometry.Point2d offset)
        {
            Logger.Trace($"View.PushPositionTransform: B={behavior} O={offset}");
            Geometry.PushTransform(Matrix3d.Identity);
            return Matrix3d.Identity;
        }

        public override Matrix3d PushScaleTransform(
            ScaleBehavior behavior,
            Autodesk.AutoCAD.Geometry.Point3d extents)
        {
            Logger.Trace($"View.PushPositionTransform: B={behavior} X={extents}");
            // Extents are ignored in the same way, and identity is returned.
            Geometry.PushTransform(Matrix3d.Identity);
            return Matrix3d.Identity;
        }

        public override Matrix3d PushScaleTransform(ScaleBehavior behavior, Autodesk.AutoCAD.Geometry.Point2d extents)
        {
            Logger.Trace($"View.PushPositionTransform: B={behavior} 2DX={extents}");
            Geometry.PushTransform(Matrix3d.Identity);
            return Matrix3d.Identity;
        }

        public override bool Ray(Autodesk.AutoCAD.Geometry.Point3d point1, Autodesk.AutoCAD.Geometry.Point3d point2)
        {
            return true;
        }

        /// <summary>
        /// Dots, rays, world lines and construction lines are discarded.
        /// </summary>
        public override bool RowOfDots(int count, Autodesk.AutoCAD.Geometry.Point3d start, Autodesk.AutoCAD.Geometry.Vector3d step)
        {
            return true;
        }

        public override bool Shell(
            Autodesk.AutoCAD.Geometry.Point3dCollection points,
            Autodesk.AutoCAD.Geometry.IntegerCollection faces,
            Autodesk.AutoCAD.GraphicsInterface.EdgeData edgeData,
            Autodesk.AutoCAD.GraphicsInterface.FaceData faceData,
            Autodesk.AutoCAD.GraphicsInterface.VertexData vertexData,
            bool bAutoGenerateNormals)
        {
            // The faces list is passed raw with the points; edge, face and vertex data and the
            // normal flag are dropped.
            Geometry.AddShell(points, faces, EntityTraits.EffectiveColor);
            return true;
        }

        public override bool Text(
            Autodesk.AutoCAD.Geometry.Point3d position,
            Autodesk.AutoCAD.Geometry.Vector3d normal,
            Autodesk.AutoCAD.Geometry.Vector3d direction,
            double height,
            double width,
            double oblique,
            string message)
        {
            // Text is never captured, in either overload.
            return true;
        }

        public override bool Text(
            Autodesk.AutoCAD.Geometry.Point3d position,
            Autodesk.AutoCAD.Geometry.Vector3d normal,
            Autodesk.AutoCAD.Geometry.Vector3d direction,
            string message,
            bool raw,
            Autodesk.AutoCAD.GraphicsInterface.TextStyle textStyle)
        {
            return true;
        }

        public override bool WorldLine(
            Autodesk.AutoCAD.Geometry.Point3d startPoint,
            Autodesk.AutoCAD.Geometry.Point3d endPoint)
        {
            return true;
        }

        /// <summary>
        /// Returns Transform as last assigned from outside, unaffected by the stack pushed onto
        /// Geometry.
        /// </summary>
        public override Matrix3d WorldToModelTransform => Transform;


        public override bool Xline(
            Autodesk.AutoCAD.Geometry.Point3d point1,
            Autodesk.AutoCAD.Geometry.Point3d point2)
        {
            return true;
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
