/*
 * Captures the faceted geometry an AutoCAD drawable emits through the viewport geometry callbacks
 * into an AcadGeometry, keeping only meshes and shells. Draw records each entity's layer and
 * colour in the shared EntityTraits before handing the drawable its ViewportDraw, so the colour in
 * effect when Mesh or Shell fires is the one last recorded. Model, orientation, position and scale
 * pushes each add one entry to Geometry's transform stack, and PopModelTransform removes one, so
 * nested transforms compose inside the geometry. Geometry and ViewportDraw must be assigned before
 * drawing starts; every other primitive is accepted and discarded.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using NLog;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    class CaptureViewportGeometry : ViewportGeometry
    {
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Transform is exposed only as WorldToModelTransform; ModelToWorldTransform stays identity
        /// whatever Transform holds.
        /// </summary>
        public Matrix3d Transform { get; set; } = Matrix3d.Identity;

        public CaptureViewportGeometry(CustomEntityTraits entityTraits)
        {
            // Draw writes into this same EntityTraits instance for every entity, so its values
            // carry over between calls until they are overwritten.
            EntityTraits = entityTraits;
        }

        public CustomEntityTraits EntityTraits { get; }
        /// <summary>
        /// Draw passes this to each drawable. The constructor does not set it, so it must be
        /// assigned before Draw runs.
        /// </summary>
        public ViewportDraw ViewportDraw { get; set; }
        /// <summary>
        /// Mesh, Shell and every push and pop dereference this, so with it unset they throw a
        /// NullReferenceException.
        /// </summary>
        public AcadGeometry Geometry { get; set; }

        /// <summary>
        /// Device-context and eye-space polygons and polylines are ignored, like every other
        /// primitive except Mesh and Shell.
        /// </summary>
        public override bool DeviceContextPolygon(Point3dCollection points)
        {
            return true;
        }

        public override bool DeviceContextPolyline(Point3dCollection points)
        {
            return true;
        }

        public override bool DeviceContextRasterImage(Point3d origin, Vector3d u, Vector3d v, Matrix2d pixel, ObjectId entityId, ImageOrg imageOrg, int imageWidth, int imageHeight, short imageColorDepth, bool transparency, ImageSource source, Vector3d unRotated, ImageOrg originalImage, Matrix2d unRotatedPixel, int unRotatedImageWidth, int unRotatedImageHeight)
        {
            return true;
        }

        public override bool PolygonEye(Point3dCollection points)
        {
            return true;
        }

        public override bool PolylineEye(Point3dCollection points)
        {
            return true;
        }

        public override bool Circle(Point3d center, double radius, Vector3d normal)
        {
            return true;
        }

        public override bool Circle(Point3d firstPoint, Point3d secondPoint, Point3d thirdPoint)
        {
            return true;
        }

        public override bool CircularArc(Point3d center, double radius, Vector3d normal, Vector3d startVector, double sweepAngle, ArcType arcType)
        {
            return true;
        }

        public override bool CircularArc(Point3d start, Point3d point, Point3d endingPoint, ArcType arcType)
        {
            return true;
        }

        public override bool Draw(Drawable value)
        {
            // Layer and TrueColor are overwritten for each entity. BlockRefColor is set only for
            // block references, so a later non-block entity still sees the colour of the last
            // block reference drawn here. Non-entity drawables leave all traits untouched.
            if (value is Entity entity)
            {
                EntityTraits.Layer = entity.LayerId;
                EntityTraits.TrueColor = entity.EntityColor;
                if (entity is BlockReference)
                {
                    EntityTraits.BlockRefColor = entity.Color;
                }
            }
            // The drawable draws through ViewportDraw rather than calling this object directly, so
            // its primitives reach these overrides only if that ViewportDraw routes them here.
            value.ViewportDraw(ViewportDraw);
            return true;
        }

        public override bool EllipticalArc(Point3d center, Vector3d normal, double majorAxisLength, double minorAxisLength, double startDegreeInRads, double endDegreeInRads, double tiltDegreeInRads, ArcType arcType)
        {
            return true;
        }

        public override bool Image(ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v)
        {
            return true;
        }

        public override bool Image(ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v, TransparencyMode transparencyMode)
        {
            return true;
        }

        public override bool Mesh(int rows, int columns, Point3dCollection points, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals)
        {
            // The grid holds rows × columns points, so a 2 by 3 mesh supplies 6 points. The colour
            // is EntityTraits.EffectiveColor as it stands now, from the most recent Draw; edge,
            // face and vertex data are dropped.
            Geometry.AddMesh(rows, columns, points, EntityTraits.EffectiveColor);
            return true;
        }

        /// <summary>
        /// Reported as identity regardless of Transform, so model-to-world conversions through this
        /// object change nothing.
        /// </summary>
        public override Matrix3d ModelToWorldTransform => Matrix3d.Identity;

        public override bool Edge(Curve2dCollection e)
        {
            return true;
        }

        public override bool OwnerDraw(GdiDrawObject gdiDrawObject, Point3d position, Vector3d u, Vector3d v)
        {
            return true;
        }

        public override bool PolyPolygon(UInt32Collection numPolygonPositions, Point3dCollection polygonPositions, UInt32Collection numPolygonPoints, Point3dCollection polygonPoints, Autodesk.AutoCAD.Colors.EntityColorCollection outlineColors, LinetypeCollection outlineTypes, Autodesk.AutoCAD.Colors.EntityColorCollection fillColors, Autodesk.AutoCAD.Colors.TransparencyCollection fillOpacities)
        {
            return true;
        }

        public override bool PolyPolyline(PolylineCollection polylineCollection)
        {
            return true;
        }

        public override bool Polygon(Point3dCollection points)
        {
            return true;
        }

        public override bool Polyline(Point3dCollection points, Vector3d normal, nint subEntityMarker)
        {
            return true;
        }

        public override bool Polyline(Autodesk.AutoCAD.GraphicsInterface.Polyline polylineObj)
        {
            return true;
        }

        public override bool Polyline(Autodesk.AutoCAD.DatabaseServices.Polyline value, int fromIndex, int segments)
        {
            return true;
        }

        public override bool Polypoint(Point3dCollection points, Vector3dCollection normals, IntPtrCollection subentityMarkers)
        {
            return true;
        }

        public override void PopClipBoundary()
        {
        }

        /// <summary>
        /// Pops are matched with pushes; a push with only a normal adds the normal's plane-to-world
        /// matrix, so a pop after it removes only that entry.
        /// </summary>
        public override bool PopModelTransform()
        {
            Logger.Trace("View.PopModelTransform");
            Geometry.PopTransform();
            return true;
        }

        /// <summary>
        /// Clip boundaries are neither recorded nor stacked, and PopClipBoundary does nothing, so
        /// captured geometry is never clipped.
        /// </summary>
        public override bool PushClipBoundary(ClipBoundary boundary)
        {
            return true;
        }

        /// <summary>
        /// The normal's plane-to-world matrix is pushed onto the geometry's transform stack for a
        /// normal-only push.
        /// </summary>
        public override bool PushModelTransform(Vector3d normal)
        {
            Logger.Trace($"View.PushModelTransform: {normal}");
            Geometry.PushTransform(Matrix3d.PlaneToWorld(normal));
            return true;
        }

        /// <summary>
        /// The matrix is pushed unchanged as one entry, which is balanced by one PopModelTransform.
        /// </summary>
        public override bool PushModelTransform(Matrix3d matrix)
        {
            Logger.Trace($"View.PushModelTransform: {matrix}");
            Geometry.PushTransform(matrix);
            return true;
        }

        /// <summary>
        /// Orientation, position and scale behaviours are logged and reported as identity, so
        /// billboarded or fixed-size content is captured without adjustment; an identity is pushed
        /// onto Geometry for them so the matching pop stays balanced.
        /// </summary>
        public override Matrix3d PushOrientationTransform(OrientationBehavior behavior)
        {
            Logger.Trace($"View.PushOrientationTransform: B={behavior}");
            Geometry.PushTransform(Matrix3d.Identity);
            return Matrix3d.Identity;
        }

        /// <summary>
        /// As in the orientation case, the offset appears only in the trace; the 2D overload below
        /// behaves the same way.
        /// </summary>
        public override Matrix3d PushPositionTransform(PositionBehavior behavior, Point3d offset)
        {
            Logger.Trace($"View.PushPositionTransform: B={behavior} O={offset}");
            Geometry.PushTransform(Matrix3d.Identity);
            return Matrix3d.Identity;
        }

        public override Matrix3d PushPositionTransform(PositionBehavior behavior, Point2d offset)
        {
            Logger.Trace($"View.PushPositionTransform: B={behavior} O={offset}");
            Geometry.PushTransform(Matrix3d.Identity);
            return Matrix3d.Identity;
        }

        public override Matrix3d PushScaleTransform(ScaleBehavior behavior, Point3d extents)
        {
            Logger.Trace($"View.PushPositionTransform: B={behavior} X={extents}");
            Geometry.PushTransform(Matrix3d.Identity);
            return Matrix3d.Identity;
        }

        public override Matrix3d PushScaleTransform(ScaleBehavior behavior, Point2d extents)
        {
            Logger.Trace($"View.PushPositionTransform: B={behavior} 2DX={extents}");
            Geometry.PushTransform(Matrix3d.Identity);
            return Matrix3d.Identity;
        }

        public override bool Ray(Point3d point1, Point3d point2)
        {
            return true;
        }

        public override bool RowOfDots(int count, Point3d start, Vector3d step)
        {
            return true;
        }

        public override bool Shell(Point3dCollection points, IntegerCollection faces, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals)
        {
            // faces is AutoCAD's shell face list: a vertex count followed by that many point
            // indices, so a triangle over points 0, 1 and 2 appears as 3, 0, 1, 2. It is passed on
            // untouched with the current effective colour.
            Geometry.AddShell(points, faces, EntityTraits.EffectiveColor);
            return true;
        }

        /// <summary>
        /// Text of both kinds is dropped, so annotation adds nothing to the capture.
        /// </summary>
        public override bool Text(Point3d position, Vector3d normal, Vector3d direction, double height, double width, double oblique, string message)
        {
            return true;
        }

        public override bool Text(Point3d position, Vector3d normal, Vector3d direction, string message, bool raw, TextStyle textStyle)
        {
            return true;
        }

        public override bool WorldLine(Point3d startPoint, Point3d endPoint)
        {
            return true;
        }

        /// <summary>
        /// Returns the settable Transform; it does not touch Geometry's stack.
        /// </summary>
        public override Matrix3d WorldToModelTransform => Transform;

        public override bool Xline(Point3d point1, Point3d point2)
        {
            return true;
        }

        /// <summary>
        /// Analytic curves are dropped, like the rays, xlines and world lines above.
        /// </summary>
        public override bool Curve(Curve3d curve3d)
        {
            return true;
        }
    }
}
