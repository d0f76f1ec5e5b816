/*
 * Sends a drawable's world-draw output to a capture object instead of the graphics system, and
 * keeps only meshes and shells. CustomWorldDraw hands the drawable a fixed geometry, context and
 * traits object. CaptureWorldGeometry records each Mesh and Shell into an AcadGeometry, using the
 * colour that CustomEntityTraits resolves at that moment. It also copies model-transform pushes
 * and pops onto that geometry's stack. Draw loads an entity's layer and colours into the shared
 * traits before the drawable draws itself, so entities drawn while a block reference's colour is
 * held can resolve ByBlock against it. The Geometry and WorldDraw properties must be assigned
 * before drawing starts.
 */
using System;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using NLog;
using LinetypeCollection = Autodesk.AutoCAD.GraphicsInterface.LinetypeCollection;
using Polyline = Autodesk.AutoCAD.GraphicsInterface.Polyline;
using PolylineCollection = Autodesk.AutoCAD.GraphicsInterface.PolylineCollection;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    class CustomWorldDraw : WorldDraw
    {
        /// <summary>
        /// All values are fixed here and exposed through get-only properties. IsDragging and
        /// RegenAbort are never assigned, so they stay false.
        /// </summary>
        public CustomWorldDraw(WorldGeometry customGeometry, SubEntityTraits entityTraits)
        {
            Geometry = customGeometry;
            Context = new CustomContext();
            SubEntityTraits = entityTraits;
            NumberOfIsolines = 10;
            RegenType = RegenType.ShadedDisplay;
        }

        /// <summary>
        /// Returns the same 0.5 tolerance for every deviation type and every point.
        /// </summary>
        public override double Deviation(DeviationType deviationType, Point3d pointOnCurve)
        {
            return 0.5;
        }

        public override int NumberOfIsolines { get; }

        public override bool IsDragging { get; }

        public override Context Context { get; }

        public override SubEntityTraits SubEntityTraits { get; }

        public override bool RegenAbort { get; }

        public override RegenType RegenType { get; }

        public override WorldGeometry Geometry { get; }

        /// <summary>
        /// Returns the same object as Geometry, so callers reach the same capture object through
        /// either property.
        /// </summary>
        public override Geometry RawGeometry
        {
            get { return Geometry; }
        }
    }

    /// <summary>
    /// Keeps one traits object for a whole drawing pass. Its layer and colours carry over from one
    /// Draw call to the next until they are overwritten.
    /// </summary>
    class CaptureWorldGeometry : WorldGeometry
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public CaptureWorldGeometry(CustomEntityTraits entityTraits)
        {
            EntityTraits = entityTraits;
        }

        /// <summary>
        /// Draw rewrites these traits before each entity, and Mesh and Shell read EffectiveColor
        /// from them.
        /// </summary>
        public CustomEntityTraits EntityTraits { get; set; }
        /// <summary>
        /// Handed to each drawable in Draw, so it must be set before the first Draw call.
        /// </summary>
        public WorldDraw WorldDraw { get; set; }
        public AcadGeometry Geometry { get; set; }

        public override bool PushModelTransform(Matrix3d matrix)
        {
            Logger.Trace($"World.PushModelTransform: {matrix}");
            
            // The matrix goes onto Geometry's stack unchanged, and true tells the drawable the
            // push succeeded. Geometry must be assigned before any push, pop or Mesh or Shell
            // call, because each one uses it.
            Geometry.PushTransform(matrix);
            return true;
        }

        public override bool PushModelTransform(Vector3d normal)
        {
            Logger.Trace($"World.PushModelTransform: {normal}");
            
            // Normal-based pushes put the normal's plane-to-world transform on the stack, so the
            // matching PopModelTransform from the drawable keeps Geometry's stack balanced.
            Geometry.PushTransform(Matrix3d.PlaneToWorld(normal));
            return true;
        }

        public override bool PopModelTransform()
        {
            Logger.Trace("World.PopModelTransform");

            // Every push overload adds exactly one entry, so one pop undoes one push of any kind.
            Geometry.PopTransform();
            return true;
        }

        public override Matrix3d PushPositionTransform(PositionBehavior behavior, Point2d offset)
        {
            Logger.Trace($"World.PushPositionTransform: B={behavior} 2DO={offset}");

            // Position, scale and orientation pushes are accepted but have no effect; identity
            // tells the caller nothing changed. An identity entry is still pushed so the
            // matching PopModelTransform keeps Geometry's stack balanced.
            Geometry.PushTransform(Matrix3d.Identity);
            return Matrix3d.Identity;
        }

        public override Matrix3d PushPositionTransform(PositionBehavior behavior, Point3d offset)
        {
            Logger.Trace($"World.PushPositionTransform: B={behavior} O={offset}");

            Geometry.PushTransform(Matrix3d.Identity);
            return Matrix3d.Identity;
        }

        public override Matrix3d PushScaleTransform(ScaleBehavior behavior, Point2d extents)
        {
            Logger.Trace($"World.PushScaleTransform: B={behavior} 2DX={extents}");

            Geometry.PushTransform(Matrix3d.Identity);
            return Matrix3d.Identity;
        }

        public override Matrix3d PushScaleTransform(ScaleBehavior behavior, Point3d extents)
        {
            Logger.Trace($"World.PushScaleTransform: B={behavior} X={extents}");

            Geometry.PushTransform(Matrix3d.Identity);
            return Matrix3d.Identity;
        }

        public override Matrix3d PushOrientationTransform(OrientationBehavior behavior)
        {
            Logger.Trace($"World.PushOrientationTransform: B={behavior}");

            Geometry.PushTransform(Matrix3d.Identity);
            return Matrix3d.Identity;
        }

        /// <summary>
        /// Circles, arcs, polylines, polygons and the other primitives below return true without
        /// recording anything, so they are absent from the capture.
        /// </summary>
        public override bool Circle(Point3d firstPoint, Point3d secondPoint, Point3d thirdPoint)
        {
            return true;
        }

        public override bool Circle(Point3d center, double radius, Vector3d normal)
        {
            return true;
        }

        public override bool CircularArc(Point3d start, Point3d point, Point3d endingPoint, ArcType arcType)
        {
            return true;
        }

        public override bool CircularArc(Point3d center, double radius, Vector3d normal, Vector3d startVector,
            double sweepAngle,
            ArcType arcType)
        {
            return true;
        }

        public override bool Polyline(Autodesk.AutoCAD.DatabaseServices.Polyline value, int fromIndex, int segments)
        {
            return true;
        }

        public override bool Polyline(Polyline polylineObj)
        {
            return true;
        }

        public override bool Polyline(Point3dCollection points, Vector3d normal, IntPtr subEntityMarker)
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

        public override bool PolyPolygon(UInt32Collection numPolygonPositions, Point3dCollection polygonPositions,
            UInt32Collection numPolygonPoints, Point3dCollection polygonPoints,
            EntityColorCollection outlineColors, LinetypeCollection outlineTypes, EntityColorCollection fillColors,
            TransparencyCollection fillOpacities)
        {
            return true;
        }

        public override bool Mesh(int rows, int columns, Point3dCollection points, EdgeData edgeData, FaceData faceData,
            VertexData vertexData,
            bool bAutoGenerateNormals)
        {
            // Edge, face and vertex data and the normals flag are dropped. Only the rows by
            // columns point grid and the colour resolved at this moment are stored; for example,
            // rows 2 and columns 3 describe six points.
            Geometry.AddMesh(rows, columns, points, EntityTraits.EffectiveColor);
            return true;
        }

        public override bool Shell(Point3dCollection points, IntegerCollection faces, EdgeData edgeData, FaceData faceData,
            VertexData vertexData,
            bool bAutoGenerateNormals)
        {
            // The face list passes through unchanged in the shell layout, where each face is a
            // vertex count followed by that many indices into points; for example, 3, 0, 1, 2 is
            // one triangle. Edge, face and vertex data are dropped.
            Geometry.AddShell(points, faces, EntityTraits.EffectiveColor);
            return true;
        }

        /// <summary>
        /// Text is not captured. Returning true lets the drawable carry on as if it had been drawn.
        /// </summary>
        public override bool Text(Point3d position, Vector3d normal, Vector3d direction, string message, bool raw,
            TextStyle textStyle)
        {
            return true;
        }

        public override bool Text(Point3d position, Vector3d normal, Vector3d direction, double height, double width,
            double oblique,
            string message)
        {
            return true;
        }

        public override bool Xline(Point3d point1, Point3d point2)
        {
            return true;
        }

        public override bool Ray(Point3d point1, Point3d point2)
        {
            return true;
        }

        public override bool Draw(Drawable value)
        {
            var entity = value as Entity;
            if (entity != null)
            {
                // Layer is set before BlockRefColor because that setter resolves a ByLayer block
                // colour against the current Layer. TrueColor switches the traits to true-colour
                // mode whenever the entity's colour is valid.
                EntityTraits.Layer = entity.LayerId;
                EntityTraits.TrueColor = entity.EntityColor;
                // BlockRefColor is replaced only for block references, so it keeps the last block
                // reference's colour while later entities are drawn. Drawables that are not
                // entities leave the traits unchanged.
                if (entity is BlockReference)
                {
                    EntityTraits.BlockRefColor = entity.Color;
                }
            }

            // The drawable draws itself through WorldDraw, and its result becomes this call's
            // result.
            return value.WorldDraw(WorldDraw);
        }

        /// <summary>
        /// Clip boundaries are accepted and ignored, so captured geometry is never clipped, and
        /// PopClipBoundary has nothing to undo.
        /// </summary>
        public override bool PushClipBoundary(ClipBoundary boundary)
        {
            return true;
        }

        public override void PopClipBoundary()
        {
        }

        public override bool WorldLine(Point3d startPoint, Point3d endPoint)
        {
            return true;
        }

        /// <summary>
        /// Images are not captured, with or without a transparency mode.
        /// </summary>
        public override bool Image(ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v,
            TransparencyMode transparencyMode)
        {
            return true;
        }

        public override bool Image(ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v)
        {
            return true;
        }

        public override bool RowOfDots(int count, Point3d start, Vector3d step)
        {
            return true;
        }

        public override bool EllipticalArc(Point3d center, Vector3d normal, double majorAxisLength,
            double minorAxisLength,
            double startDegreeInRads, double endDegreeInRads, double tiltDegreeInRads, ArcType arcType)
        {
            return true;
        }

        public override bool Polypoint(Point3dCollection points, Vector3dCollection normals,
            IntPtrCollection subentityMarkers)
        {
            return true;
        }

        public override bool OwnerDraw(GdiDrawObject gdiDrawObject, Point3d position, Vector3d u, Vector3d v)
        {
            return true;
        }

        public override bool Edge(Curve2dCollection e)
        {
            return true;
        }

        /// <summary>
        /// Both transforms report identity whatever has been pushed onto Geometry.
        /// </summary>
        public override Matrix3d WorldToModelTransform => Matrix3d.Identity;

        public override Matrix3d ModelToWorldTransform => Matrix3d.Identity;

        /// <summary>
        /// Extents are ignored, because the capture keeps no bounds of its own.
        /// </summary>
        public override void SetExtents(Extents3d extents)
        {
        }

        /// <summary>
        /// Attribute segments need no handling, since only meshes and shells are recorded.
        /// </summary>
        public override void StartAttributesSegment()
        {
        }
    }
}
