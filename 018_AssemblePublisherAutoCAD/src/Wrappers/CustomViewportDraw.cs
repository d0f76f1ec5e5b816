/*
 * Supplies a ViewportDraw for drawables that ask for viewport-dependent drawing when no real view
 * exists, and answers every query with a fixed value. It draws into the ViewportGeometry and
 * traits given to the constructor. CustomViewport describes a non-perspective view with identity
 * transforms in which every layer is visible.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using NLog;
using Viewport = Autodesk.AutoCAD.GraphicsInterface.Viewport;

namespace Assemble.Publisher.AutoCAD.Wrappers;

/// <summary>
///     Viewport drawing context with fixed default values.
/// </summary>
internal class CustomViewportDraw : ViewportDraw {
    /// <summary>
    /// The geometry and traits are kept as given, while each instance creates its own context and
    /// viewport.
    /// </summary>
    public CustomViewportDraw(ViewportGeometry geometry, SubEntityTraits entityTraits) {
        _geometry = geometry;
        subEntityTraits = entityTraits;
        context = new CustomContext();
        viewport = new CustomViewport();
    }

    public override ViewportGeometry Geometry => _geometry;
    /// <summary>
    /// Every id counts as valid, so any marker a drawable checks is accepted.
    /// </summary>
    public override bool IsValidId(IntPtr id) { return true; }
    public override int SequenceNumber => 0; 
    public override Viewport Viewport => viewport;
    public override ObjectId ViewportObjectId => ObjectId.Null;
    public override Context Context => context;
    /// <summary>
    /// The same 0.5 tolerance is returned for every deviation type and point.
    /// </summary>
    public override double Deviation(DeviationType deviationType, Point3d pointOnCurve) { return 0.5; }
    public override bool IsDragging => false;
    public override int NumberOfIsolines => 10;
    /// <summary>
    /// RawGeometry is the same object as Geometry.
    /// </summary>
    public override Geometry RawGeometry => _geometry;
    public override bool RegenAbort => false;
    public override RegenType RegenType => RegenType.RenderCommand;
    public override SubEntityTraits SubEntityTraits => subEntityTraits;

    private readonly ViewportGeometry _geometry;
    private Viewport viewport;
    private Context context;
    private SubEntityTraits subEntityTraits;
}

internal class CustomViewport : Viewport {
    public override int AcadWindowId => 0;
    public override Point3d CameraLocation => new(0, 0, 0);
    public override Point3d CameraTarget => new(1, 1, 1);
    public override Vector3d CameraUpVector => new(-1, -1, 1);
    public override Extents2d DeviceContextViewportCorners => new(0, 0, 1, 1);
    /// <summary>
    /// Both perspective mappings return each point unchanged, in line with IsPerspective being
    /// false.
    /// </summary>
    public override Point3d DoInversePerspective(Point3d value) { return value; }
    public override Point3d DoPerspective(Point3d value) { return value; }
    public override Matrix3d EyeToModelTransform => Matrix3d.Identity;
    public override Matrix3d EyeToWorldTransform => Matrix3d.Identity;
    /// <summary>
    /// Both clipping flags are false, so neither front nor back clipping is reported.
    /// </summary>
    public override FrontAndBackClipping FrontAndBackClipping => new( false, false, 1.0e+10, 1.0e-10); 
    public override Point2d GetNumPixelsInUnitSquare(Point3d givenWorldPoint) { return new(1, 1); }
    public override bool IsPerspective => false;
    public override double LinetypeGenerationCriteria => 000; 
    public override double LinetypeScaleMultiplier => 1; 
    public override Matrix3d ModelToEyeTransform => Matrix3d.Identity;
    public override IntPtr ViewportId => IntPtr.Zero;
    public override Matrix3d WorldToEyeTransform => Matrix3d.Identity;
    /// <summary>
    /// Every layer is reported visible.
    /// </summary>
    public override bool LayerVisible(ObjectId idLayer) { return true; }
}
