/*
 * Receives the drawing calls an AutoCAD drawable makes while drawing itself and keeps only meshes,
 * shells and the transform stack, passing them to the AcadGeometry held in Geometry. Every other
 * primitive is accepted and thrown away. Draw is the entry point: it copies layer and colour from
 * an entity into the shared CustomEntityTraits, then lets the drawable draw through the WorldDraw
 * context. Mesh and Shell read EntityTraits.EffectiveColor at the moment of the call, so the
 * traits must already describe the entity being drawn. The constructor sets only the traits, so
 * Geometry and WorldDraw must be assigned before any call that uses them.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using NLog;
using LineWeight = Autodesk.AutoCAD.DatabaseServices.LineWeight;
using Polyline = Autodesk.AutoCAD.GraphicsInterface.Polyline;

namespace Assemble.Publisher.AutoCAD.Wrappers;

/// <summary>
///     World Geometry Created for transient geometry
/// </summary>
/// <inheritdoc />
internal class CaptureWorldGeometry : WorldGeometry {
    /// <summary>
    /// The traits object is a shared reference, so layer and colour changes made in Draw, or by any
    /// other holder of the same instance, are what Mesh and Shell see.
    /// </summary>
    public CaptureWorldGeometry(CustomEntityTraits entityTraits) {
        EntityTraits = entityTraits;
    }

    public CustomEntityTraits EntityTraits { get; set; }

    /// <summary>
    /// Context handed to each drawable in Draw; the drawable emits its primitives through it, so
    /// that context's geometry decides which object receives them.
    /// </summary>
    public WorldDraw WorldDraw { get; set; }

    /// <summary>
    /// Receives the transform stack and the captured meshes and shells; pushes and pops are
    /// forwarded one for one, so its stack depth follows the drawable's calls.
    /// </summary>
    public AcadGeometry Geometry { get; set; }

    #region WorldGeometry

    public override bool PushModelTransform(Matrix3d matrix) {
        Logger.Trace($"World.PushModelTransform: {matrix}");
        Geometry.PushTransform(matrix);
        return true; //Return value from base happens to be false, which just causes skipping children in blockrefs
    }

    /// <summary>
    ///     This transform method is not implemented by AutoCAD
    /// </summary>
    /// <param name="normal"></param>
    /// <returns></returns>
    public override bool PushModelTransform(Vector3d normal) {
        Logger.Trace($"World.PushModelTransform: {normal}");
        // PlaneToWorld builds the matrix for a plane through the origin with this normal, which is
        // then pushed like any other model transform.
        Geometry.PushTransform(Matrix3d.PlaneToWorld(normal));
        return true;
    }

    public override bool PopModelTransform() {
        Logger.Trace("World.PopModelTransform");
        Geometry.PopTransform();
        return true;
    }

    /// <summary>
    /// Position, scale and orientation transforms are ignored and report identity; an identity is
    /// pushed onto the Geometry stack for each so the matching pop stays balanced.
    /// </summary>
    public override Matrix3d PushPositionTransform(PositionBehavior behavior, Point2d offset) {
        Logger.Trace($"World.PushPositionTransform: B={behavior} 2DO={offset}");
        Geometry.PushTransform(Matrix3d.Identity);
        return Matrix3d.Identity;
    }

    public override Matrix3d PushPositionTransform(PositionBehavior behavior, Point3d offset) {
        Logger.Trace($"World.PushPositionTransform: B={behavior} O={offset}");
        Geometry.PushTransform(Matrix3d.Identity);
        return Matrix3d.Identity;
    }

    public override Matrix3d PushScaleTransform(ScaleBehavior behavior, Point2d extents) {
        Logger.Trace($"World.PushScaleTransform: B={behavior} 2DX={extents}");
        Geometry.PushTransform(Matrix3d.Identity);
        return Matrix3d.Identity;
    }

    public override Matrix3d PushScaleTransform(ScaleBehavior behavior, Point3d extents) {
        Logger.Trace($"World.PushScaleTransform: B={behavior} X={extents}");
        Geometry.PushTransform(Matrix3d.Identity);
        return Matrix3d.Identity;
    }

    public override Matrix3d PushOrientationTransform(OrientationBehavior behavior) {
        Logger.Trace($"World.PushOrientationTransform: B={behavior}");
        Geometry.PushTransform(Matrix3d.Identity);
        return Matrix3d.Identity;
    }

    /// <summary>
    /// Circles, arcs, polylines, polygons, text, lines, images and the other primitives below
    /// return true without touching Geometry, so only meshes and shells end up captured.
    /// </summary>
    public override bool Circle(Point3d firstPoint, Point3d secondPoint, Point3d thirdPoint) {
        return true;
    }

    public override bool Circle(Point3d center, double radius, Vector3d normal) {
        return true;
    }

    public override bool CircularArc(Point3d start, Point3d point, Point3d endingPoint, ArcType arcType) {
        return true;
    }

    public override bool CircularArc(Point3d center,
        double radius,
        Vector3d normal,
        Vector3d startVector,
        double sweepAngle,
        ArcType arcType) {
        return true;
    }

    public override bool Polyline(Autodesk.AutoCAD.DatabaseServices.Polyline value, int fromIndex, int segments) {
        return true;
    }

    public override bool Polyline(Polyline polylineObj) {
        return true;
    }

    public override bool Polyline(Point3dCollection points, Vector3d normal, IntPtr subEntityMarker) {
        return true;
    }

    public override bool PolyPolyline(PolylineCollection polylineCollection) {
        return true;
    }

    public override bool Polygon(Point3dCollection points) {
        return true;
    }

    public override bool PolyPolygon(UInt32Collection numPolygonPositions,
        Point3dCollection polygonPositions,
        UInt32Collection numPolygonPoints,
        Point3dCollection polygonPoints,
        EntityColorCollection outlineColors,
        LinetypeCollection outlineTypes,
        EntityColorCollection fillColors,
        TransparencyCollection fillOpacities) {
        return true;
    }

    public override bool Mesh(int rows,
        int columns,
        Point3dCollection points,
        EdgeData edgeData,
        FaceData faceData,
        VertexData vertexData,
        bool bAutoGenerateNormals) {
        // Only the grid size and its rows*columns points go on, with one colour; edge, face and
        // vertex data and the normals flag are not passed. For example, a 2 by 3 mesh hands over
        // six points.
        Geometry.AddMesh(rows, columns, points, EntityTraits.EffectiveColor);
        return true;
    }

    public override bool Shell(Point3dCollection points,
        IntegerCollection faces,
        EdgeData edgeData,
        FaceData faceData,
        VertexData vertexData,
        bool bAutoGenerateNormals) {
        // The face list is forwarded as given, and the whole shell gets the single effective
        // colour; faceData is not read.
        Geometry.AddShell(points, faces, EntityTraits.EffectiveColor);
        return true;
    }

    public override bool Text(Point3d position,
        Vector3d normal,
        Vector3d direction,
        string message,
        bool raw,
        TextStyle textStyle) {
        return true;
    }

    public override bool Text(Point3d position,
        Vector3d normal,
        Vector3d direction,
        double height,
        double width,
        double oblique,
        string message) {
        return true;
    }

    public override bool Xline(Point3d point1, Point3d point2) {
        return true;
    }

    public override bool Ray(Point3d point1, Point3d point2) {
        return true;
    }

    public override bool Draw(Drawable value) {
        // Only database entities update the traits; other drawables are drawn with whatever layer
        // and colour the traits already hold.
        if (value is Autodesk.AutoCAD.DatabaseServices.Entity entity) {
            // Layer must be set before BlockRefColor, because that setter resolves a ByLayer
            // colour from the current Layer.
            EntityTraits.Layer = entity.LayerId;
            // The TrueColor setter ignores a colour whose index is out of range and whose method
            // is None, so the previous colour stays in use.
            EntityTraits.TrueColor = entity.EntityColor;
            // Only block references set BlockRefColor, and nothing here clears it, so entities
            // drawn in later Draw calls still see it when their colour is ByBlock.
            if (entity is Autodesk.AutoCAD.DatabaseServices.BlockReference) EntityTraits.BlockRefColor = entity.Color;
        }

        // The drawable's own WorldDraw result is returned unchanged.
        return value.WorldDraw(WorldDraw);
    }

    public override bool PushClipBoundary(ClipBoundary boundary) {
        return true;
    }

    public override void PopClipBoundary() { }

    public override bool WorldLine(Point3d startPoint, Point3d endPoint) {
        return true;
    }

    public override bool Image(ImageBGRA32 imageSource,
        Point3d position,
        Vector3d u,
        Vector3d v,
        TransparencyMode transparencyMode) {
        return true;
    }

    public override bool Image(ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v) {
        return true;
    }

    public override bool RowOfDots(int count, Point3d start, Vector3d step) {
        return true;
    }

    public override bool EllipticalArc(Point3d center,
        Vector3d normal,
        double majorAxisLength,
        double minorAxisLength,
        double startDegreeInRads,
        double endDegreeInRads,
        double tiltDegreeInRads,
        ArcType arcType) {
        return true;
    }

    public override bool Polypoint(Point3dCollection points,
        Vector3dCollection normals,
        IntPtrCollection subentityMarkers) {
        return true;
    }

    public override bool OwnerDraw(GdiDrawObject gdiDrawObject,
        Point3d position,
        Vector3d u,
        Vector3d v) {
        return true;
    }

    public override bool Edge(Curve2dCollection e) {
        return true;
    }

    /// <summary>
    /// Both report identity even while transforms are pushed, because the stack is kept in Geometry
    /// rather than in this object.
    /// </summary>
    public override Matrix3d WorldToModelTransform => Matrix3d.Identity;

    public override Matrix3d ModelToWorldTransform => Matrix3d.Identity;

    /// <summary>
    /// Extents and attribute-segment notices are ignored.
    /// </summary>
    public override void SetExtents(Autodesk.AutoCAD.DatabaseServices.Extents3d extents) { }

    public override void StartAttributesSegment() { }

    public override bool Curve(Curve3d curve3d) {
        return true;
    }

    #endregion

    /// <summary>
    /// Used only for trace messages from the transform calls.
    /// </summary>
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
}
