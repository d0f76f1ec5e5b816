/*
 * Holds the layer, colour and other display traits that AutoCAD sets while an entity draws, and
 * works out the colour the entity actually shows. Colour arrives either as an index or as a true
 * colour; whichever was set last decides, and out-of-range values are ignored. EffectiveColor
 * applies the enclosing block reference's colour to ByBlock entities and to ByLayer entities on
 * layer 0, and otherwise resolves ByLayer through the layer record.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using NLog;
using Color = Autodesk.AutoCAD.Colors.Color;
using Fill = Autodesk.AutoCAD.GraphicsInterface.Fill;
using FillType = Autodesk.AutoCAD.GraphicsInterface.FillType;
using LineWeight = Autodesk.AutoCAD.DatabaseServices.LineWeight;
using Mapper = Autodesk.AutoCAD.GraphicsInterface.Mapper;
using SubEntityTraits = Autodesk.AutoCAD.GraphicsInterface.SubEntityTraits;
using Transparency = Autodesk.AutoCAD.Colors.Transparency;

namespace Assemble.Publisher.AutoCAD.Wrappers;

/// <summary>
///      Custom entity traits to map to the entities' visual properties.
/// </summary>
/// <inheritdoc cref="SubEntityTraits" />
/// <seealso cref="SubEntityTraits" />
internal class CustomEntityTraits : SubEntityTraits {
    #region Public Properties

    /// <summary>
    ///     Color for the current block reference
    /// </summary>
    public Color BlockRefColor {
        get => _blockRefColor;
        set {
            // A ByLayer colour is looked up once from the Layer set at that moment and stored; a
            // later change of Layer does not update it.
            _isBlockRefByLayer = IsColorByLayer(value);
            // For example, a ByLayer reference on a layer coloured 5 stores index 5, while a
            // reference set explicitly to red stores red itself.
            _blockRefColor = _isBlockRefByLayer ? GetLayerColor(Layer) : value;
        }
    }

    /// <summary>
    ///     Calculate effective color based on current visual properties
    /// </summary>
    public Color EffectiveColor {
        get {
            // A null BlockRefColor means no block reference colour is known, so only the entity's
            // own colour counts.
            if (BlockRefColor != null) {
                // Index 0 means ByBlock in the ACI scheme, matching IsByBlock for true colours.
                if (_useTrueColor ? TrueColor.IsByBlock : Color == 0)
                    return BlockRefColor;
                // A ByLayer entity on layer 0 inside a ByLayer reference takes the reference's
                // layer colour: if the reference sits on a blue layer, the entity shows blue
                // rather than layer 0's colour.
                if (_isBlockRefByLayer && IsColorByLayer() && Layer == Layer.Database.LayerZero)
                    return BlockRefColor;
            }

            // GetLayerColor can return null, so the result is null when the layer cannot be read.
            if (IsColorByLayer()) return GetLayerColor(Layer);
            return !_useTrueColor
                ? Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, Color)
                : Autodesk.AutoCAD.Colors.Color.FromEntityColor(TrueColor);
        }
    }

    public override EntityColor TrueColor {
        get => _trueColor;
        set {
            if (!IsValidColor(value)) return;
            _trueColor = value;
            _useTrueColor = true;
        }
    }

    public override short Color {
        get => _color;
        set {
            // Indices 0 to 256 are kept, with 0 meaning ByBlock and 256 ByLayer; anything else is
            // ignored and the previous colour stays in use.
            if (!IsValidColor(value)) return;
            _color = value;
            _useTrueColor = false;
        }
    }

    public override Fill Fill { get; set; }

    public override ObjectId LineType { get; set; }

    public override ObjectId Layer {
        get => _layer;
        set => _layer = value;
    }

    public override Transparency Transparency { get; set; }

    public override ObjectId Material { get; set; }

    public override ObjectId VisualStyle { get; set; }

    public override bool SelectionOnlyGeometry { get; set; }

    public override ShadowFlags ShadowFlags { get; set; }

    public override int DrawFlags { get; set; }

    public override bool Sectionable { get; set; }

    public override Mapper Mapper { get; set; }

    public override PlotStyleDescriptor PlotStyleDescriptor { get; set; }

    public override double Thickness { get; set; }

    public override double LineTypeScale { get; set; }

    public override LineWeight LineWeight { get; set; }

    public override FillType FillType { get; set; }

    #endregion

    #region Color Logic

    private bool IsColorByLayer() {
        // Only the colour currently in use decides, so a stale index or true colour is ignored.
        return _useTrueColor ? IsColorByLayer(TrueColor) : Color == 256;
    }

    private static bool IsValidColor(EntityColor trueColor) {
        return IsValidColor(trueColor.ColorIndex) || trueColor.ColorMethod != ColorMethod.None;
    }

    private static bool IsValidColor(short colorIndex) {
        return colorIndex is >= 0 and <= 256;
    }

    private static bool IsColorByLayer(EntityColor color) {
        return color.ColorMethod == ColorMethod.ByLayer || color.ColorIndex == 256;
    }

    private static bool IsColorByLayer(Color color) {
        return color != null && (color.ColorMethod == ColorMethod.ByLayer || color.ColorIndex == 256);
    }

    private static Color GetLayerColor(ObjectId layerId) {
        // Reads through the top transaction of the layer's database, so a transaction must be
        // open; an unreadable id, or an object that is not a layer record, gives null.
        if (WrapperUtilities.IsReadable(layerId)
         && layerId.Database.TransactionManager.TopTransaction.GetObject(layerId, OpenMode.ForRead) is LayerTableRecord
                layer)
            return layer.Color;
        return null;
    }

    public override void SetSelectionMarker(IntPtr markerId) {
        _markerId = markerId;
    }

    #endregion

    #region Private Variables

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private Color _blockRefColor;
    private bool _isBlockRefByLayer;
    private bool _useTrueColor;
    private EntityColor _trueColor;
    private short _color;
    private IntPtr _markerId;
    private ObjectId _layer;

    #endregion
}
