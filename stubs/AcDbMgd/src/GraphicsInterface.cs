// A stand-in for the AutoCAD graphics interface (AcDbMgd, Autodesk.AutoCAD.GraphicsInterface), written from the callers in
// the AutoCAD plug-in, which supplies its own geometry sinks, draw contexts, viewport and traits; the abstract members are the
// ones those classes override.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public enum RegenType { StandardDisplay = 2, HideOrShadeCommand = 3, RenderCommand = 4, ForExplode = 5, SaveWorldDrawForProxy = 6 }
    public enum DeviationType { CurveDeviation = 0, ChordDeviation = 1 }
    public enum PositionBehavior { Default = 0 }
    public enum ScaleBehavior { Default = 0 }
    public enum OrientationBehavior { Default = 0 }
    public enum ArcType { ArcSimple = 0, ArcSector = 1, ArcChord = 2 }
    public enum TransparencyMode { Off = 0, Transparency1Bit = 1, Transparency8Bit = 2 }
    public enum ImageSource { FromDefault = 0 }
    public enum ImageOrg { Bgra = 1 }
    public enum FillType { FillAlways = 1, FillNever = 2 }
    public enum ShadowFlags { ShadowsCastAndReceive = 0 }
    /// <summary>
    /// Apart from the two collections, these classes are empty in this stub, unlike AutoCAD, where
    /// for instance TextStyle carries font and size settings and EdgeData, FaceData and VertexData
    /// carry per-element colors or normals.
    /// </summary>
    public class Fill { }
    public class Mapper { }
    public class PlotStyleDescriptor { }
    public class Polyline { }
    public class PolylineCollection : List<Polyline> { }
    public class LinetypeCollection : List<ObjectId> { }
    public class EdgeData { }
    public class FaceData { }
    public class VertexData { }
    public class TextStyle { }
    public class ClipBoundary { }
    public class ImageBGRA32 { }
    public class GdiDrawObject { }

    public struct FrontAndBackClipping
    {
        public FrontAndBackClipping(bool clipFront, bool clipBack, double front, double back) { ClipFront = clipFront; ClipBack = clipBack; Front = front; Back = back; }
        public bool ClipFront { get; }
        public bool ClipBack { get; }
        public double Front { get; }
        public double Back { get; }
    }

    public abstract class Drawable : Runtime.RXObject
    {
        public virtual bool WorldDraw(WorldDraw wd) => true;
        public virtual void ViewportDraw(ViewportDraw vd) { }
    }

    public abstract class Geometry
    {
        public abstract Matrix3d ModelToWorldTransform { get; }
        public abstract Matrix3d WorldToModelTransform { get; }
        public abstract Matrix3d PushOrientationTransform(OrientationBehavior behavior);
        public abstract Matrix3d PushPositionTransform(PositionBehavior behavior, Point2d offset);
        public abstract Matrix3d PushPositionTransform(PositionBehavior behavior, Point3d offset);
        public abstract Matrix3d PushScaleTransform(ScaleBehavior behavior, Point2d extents);
        public abstract Matrix3d PushScaleTransform(ScaleBehavior behavior, Point3d extents);
        public abstract bool Circle(Point3d center, double radius, Vector3d normal);
        public abstract bool Circle(Point3d firstPoint, Point3d secondPoint, Point3d thirdPoint);
        public abstract bool CircularArc(Point3d center, double radius, Vector3d normal, Vector3d startVector, double sweepAngle, ArcType arcType);
        public abstract bool CircularArc(Point3d start, Point3d point, Point3d endingPoint, ArcType arcType);
        public abstract bool Curve(Curve3d curve3d);
        public abstract bool Draw(Drawable value);
        public abstract bool Edge(Curve2dCollection e);
        public abstract bool EllipticalArc(Point3d center, Vector3d normal, double majorAxisLength, double minorAxisLength, double startDegreeInRads, double endDegreeInRads, double tiltDegreeInRads, ArcType arcType);
        public abstract bool Image(ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v);
        public abstract bool Image(ImageBGRA32 imageSource, Point3d position, Vector3d u, Vector3d v, TransparencyMode transparencyMode);
        public abstract bool Mesh(int rows, int columns, Point3dCollection points, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals);
        public abstract bool OwnerDraw(GdiDrawObject gdiDrawObject, Point3d position, Vector3d u, Vector3d v);
        public abstract bool PolyPolygon(UInt32Collection numPolygonPositions, Point3dCollection polygonPositions, UInt32Collection numPolygonPoints, Point3dCollection polygonPoints, EntityColorCollection outlineColors, LinetypeCollection outlineTypes, EntityColorCollection fillColors, TransparencyCollection fillOpacities);
        public abstract bool PolyPolyline(PolylineCollection polylineCollection);
        public abstract bool Polygon(Point3dCollection points);
        public abstract bool Polyline(DatabaseServices.Polyline value, int fromIndex, int segments);
        public abstract bool Polyline(Polyline polylineObj);
        public abstract bool Polyline(Point3dCollection points, Vector3d normal, IntPtr subEntityMarker);
        public abstract bool Polypoint(Point3dCollection points, Vector3dCollection normals, IntPtrCollection subentityMarkers);
        public abstract bool PopModelTransform();
        public abstract bool PushClipBoundary(ClipBoundary boundary);
        public abstract bool PushModelTransform(Matrix3d matrix);
        public abstract bool PushModelTransform(Vector3d normal);
        public abstract bool Ray(Point3d point1, Point3d point2);
        public abstract bool RowOfDots(int count, Point3d start, Vector3d step);
        public abstract bool Shell(Point3dCollection points, IntegerCollection faces, EdgeData edgeData, FaceData faceData, VertexData vertexData, bool bAutoGenerateNormals);
        public abstract bool Text(Point3d position, Vector3d normal, Vector3d direction, double height, double width, double oblique, string message);
        public abstract bool Text(Point3d position, Vector3d normal, Vector3d direction, string message, bool raw, TextStyle textStyle);
        public abstract bool WorldLine(Point3d startPoint, Point3d endPoint);
        public abstract bool Xline(Point3d point1, Point3d point2);
        public abstract void PopClipBoundary();
    }

    public abstract class WorldGeometry : Geometry
    {
        public abstract void SetExtents(Extents3d extents);
        public abstract void StartAttributesSegment();
    }

    public abstract class ViewportGeometry : Geometry
    {
        public abstract bool DeviceContextPolygon(Point3dCollection points);
        public abstract bool DeviceContextPolyline(Point3dCollection points);
        public abstract bool DeviceContextRasterImage(Point3d origin, Vector3d u, Vector3d v, Matrix2d pixel, ObjectId entityId, ImageOrg imageOrg, int imageWidth, int imageHeight, short imageColorDepth, bool transparency, ImageSource source, Vector3d unRotated, ImageOrg originalImage, Matrix2d unRotatedPixel, int unRotatedImageWidth, int unRotatedImageHeight);
        public abstract bool PolygonEye(Point3dCollection points);
        public abstract bool PolylineEye(Point3dCollection points);
    }

    public abstract class Context
    {
        public abstract Database Database { get; }
        public abstract bool IsBoundaryClipping { get; }
        public abstract bool IsPlotGeneration { get; }
        public abstract bool IsPostScriptOut { get; }
    }

    public abstract class SubEntityTraits
    {
        public abstract EntityColor TrueColor { get; set; }
        public abstract short Color { get; set; }
        public abstract Fill Fill { get; set; }
        public abstract ObjectId LineType { get; set; }
        public abstract ObjectId Layer { get; set; }
        public abstract Transparency Transparency { get; set; }
        public abstract ObjectId Material { get; set; }
        public abstract ObjectId VisualStyle { get; set; }
        public abstract bool SelectionOnlyGeometry { get; set; }
        public abstract ShadowFlags ShadowFlags { get; set; }
        public abstract int DrawFlags { get; set; }
        public abstract bool Sectionable { get; set; }
        public abstract Mapper Mapper { get; set; }
        public abstract PlotStyleDescriptor PlotStyleDescriptor { get; set; }
        public abstract double Thickness { get; set; }
        public abstract double LineTypeScale { get; set; }
        public abstract LineWeight LineWeight { get; set; }
        public abstract FillType FillType { get; set; }
        public abstract void SetSelectionMarker(IntPtr markerId);
    }

    public abstract class CommonDraw
    {
        public abstract double Deviation(DeviationType deviationType, Point3d pointOnCurve);
        public abstract int NumberOfIsolines { get; }
        public abstract bool IsDragging { get; }
        public abstract Context Context { get; }
        public abstract SubEntityTraits SubEntityTraits { get; }
        public abstract bool RegenAbort { get; }
        public abstract RegenType RegenType { get; }
        public abstract Geometry RawGeometry { get; }
    }

    public abstract class WorldDraw : CommonDraw
    {
        public abstract WorldGeometry Geometry { get; }
    }

    public abstract class ViewportDraw : CommonDraw
    {
        public abstract ViewportGeometry Geometry { get; }
        public abstract bool IsValidId(IntPtr id);
        public abstract int SequenceNumber { get; }
        public abstract Viewport Viewport { get; }
        public abstract ObjectId ViewportObjectId { get; }
    }

    public abstract class Viewport
    {
        public abstract int AcadWindowId { get; }
        public abstract Point3d CameraLocation { get; }
        public abstract Point3d CameraTarget { get; }
        public abstract Vector3d CameraUpVector { get; }
        public abstract Extents2d DeviceContextViewportCorners { get; }
        public abstract Point3d DoInversePerspective(Point3d value);
        public abstract Point3d DoPerspective(Point3d value);
        public abstract Matrix3d EyeToModelTransform { get; }
        public abstract Matrix3d EyeToWorldTransform { get; }
        public abstract FrontAndBackClipping FrontAndBackClipping { get; }
        public abstract Point2d GetNumPixelsInUnitSquare(Point3d givenWorldPoint);
        public abstract bool IsPerspective { get; }
        public abstract double LinetypeGenerationCriteria { get; }
        public abstract double LinetypeScaleMultiplier { get; }
        public abstract Matrix3d ModelToEyeTransform { get; }
        public abstract IntPtr ViewportId { get; }
        public abstract Matrix3d WorldToEyeTransform { get; }
        public abstract bool LayerVisible(ObjectId idLayer);
    }
}
