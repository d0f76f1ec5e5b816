using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using NLog;

namespace Assemble.Publisher.AutoCAD.Wrappers;

/// <summary>
///     World drawing context for transient graphics.
/// </summary>
/// <inheritdoc />
/// <seealso cref="WorldDraw" />
internal class CustomWorldDraw : WorldDraw {
    /// <summary>
    ///     Create custom  world draw context for transient graphics
    /// </summary>
    /// <param name="customGeometry">Custom geometry</param>
    /// <param name="entityTraits">Entity traits</param>
    public CustomWorldDraw(WorldGeometry customGeometry, SubEntityTraits entityTraits) {
        Geometry = customGeometry;
        Context = new CustomContext();
        SubEntityTraits = entityTraits;
        // Fixed values so that tessellation does not depend on a live view.
        NumberOfIsolines = 10;
        // RenderCommand asks entities for their full shaded geometry, which is what produces the
        // mesh and shell calls that get captured.
        RegenType = RegenType.RenderCommand;
    }

    /// <summary>
    ///     Will return 0.5 always
    /// </summary>
    /// <inheritdoc />
    public override double Deviation(DeviationType deviationType, Point3d pointOnCurve) {
        // Fixed chord deviation for curve tessellation regardless of curve type or position.
        return 0.5;
    }

    public override int NumberOfIsolines { get; }
    public override bool IsDragging { get; }
    public override Context Context { get; }
    public override SubEntityTraits SubEntityTraits { get; }
    public override bool RegenAbort { get; }
    public override RegenType RegenType { get; }
    public override WorldGeometry Geometry { get; }

    public override Geometry RawGeometry => Geometry;
}
