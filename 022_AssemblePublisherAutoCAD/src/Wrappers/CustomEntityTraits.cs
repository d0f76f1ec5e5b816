/*
 * Holds the traits a drawable sets while it draws and works out from them the colour that captured
 * geometry should use. The Color and TrueColor setters each switch a shared flag that says which
 * of the two is current. EffectiveColor reads that flag to resolve ByBlock against a block
 * reference's colour and ByLayer against a layer's colour. Layer has to be set before
 * BlockRefColor, because a ByLayer block colour is looked up from whatever layer is held at that
 * moment. Layer lookups run in the database's top transaction.
 */
using System;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using NLog;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    class CustomEntityTraits : SubEntityTraits
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private Color _blockRefColor;
        /// <summary>
        /// Whether the last BlockRefColor assigned was ByLayer. It is kept because _blockRefColor
        /// then holds the resolved layer colour, not the ByLayer value itself.
        /// </summary>
        private bool _isBlockRefByLayer;

        public Color BlockRefColor
        {
            get { return _blockRefColor; }
            set
            {
                _isBlockRefByLayer = IsColorByLayer(value);
                // A ByLayer value is replaced by the colour of the current Layer, which is null if
                // that layer cannot be read. Any other value is stored as given.
                _blockRefColor = _isBlockRefByLayer ? GetLayerColor(Layer) : value;
            }
        }

        public Color EffectiveColor
        {
            get
            {
                // A null BlockRefColor skips both block rules, and the entity's own colour is used
                // instead.
                if (BlockRefColor != null)
                {
                    // Check for entity color by block
                    if (_useTrueColor ? TrueColor.IsByBlock : Color == 0)
                    {
                        // ByBlock means true-colour IsByBlock or ACI index 0. For example, index 0
                        // under a block reference whose colour is ACI 1 returns ACI 1.
                        return BlockRefColor;
                    }

                    // Check if the entity is by layer and placed on block layer zero
                    if (_isBlockRefByLayer && IsColorByLayer())
                    {
                        // An entity that is ByLayer on layer 0 inside a ByLayer block reference
                        // takes the reference's resolved layer colour. For example, if the
                        // reference sits on a layer coloured 5, the entity comes out as 5, not as
                        // layer 0's colour.
                        if (Layer == Layer.Database.LayerZero)
                        {
                            return BlockRefColor;
                        }
                    }
                }

                // Check for entity color by layer
                if (IsColorByLayer())
                {
                    // Otherwise ByLayer uses the colour of the entity's own layer, which is null
                    // if that layer cannot be read.
                    return GetLayerColor(Layer);
                }

                // Check for true color
                if (!_useTrueColor)
                {
                    // In index mode the stored ACI index becomes a Color. In true-colour mode the
                    // stored EntityColor is converted.
                    return Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, Color);
                }

                return Autodesk.AutoCAD.Colors.Color.FromEntityColor(TrueColor);
            }
        }

        private static bool IsColorByLayer(EntityColor color)
        {
            // Index 256 is the ACI ByLayer value, so either form counts as ByLayer.
            return color.ColorMethod == ColorMethod.ByLayer || color.ColorIndex == 256;
        }

        private static bool IsColorByLayer(Color color)
        {
            // Null counts as not ByLayer.
            return color != null && (color.ColorMethod == ColorMethod.ByLayer ||
                   color.ColorIndex == 256);
        }

        private bool IsColorByLayer()
        {
            // Only the colour currently in use decides, so a stale index or true colour is ignored.
            return _useTrueColor ? IsColorByLayer(TrueColor) : Color == 256;
        }

        private bool _useTrueColor;
        private EntityColor _trueColor;
        public override EntityColor TrueColor
        {
            get { return _trueColor; }
            set
            {
                // An invalid value is ignored, and both the stored colour and the mode stay as
                // they were. A valid value makes true colour the current colour.
                if (IsValidColor(value))
                {
                    _trueColor = value;
                    _useTrueColor = true;
                }
            }
        }

        private short _color;
        public override short Color
        {
            get { return _color; }
            set
            {
                // An index outside 0 to 256 is ignored. A valid index makes the index colour
                // current.
                if (IsValidColor(value))
                {
                    _color = value;
                    _useTrueColor = false;
                }
            }
        }

        private static bool IsValidColor(EntityColor trueColor)
        {
            // An EntityColor is accepted if its index is in range or if its colour method is
            // anything other than None.
            return IsValidColor(trueColor.ColorIndex) || trueColor.ColorMethod != ColorMethod.None;
        }

        private static bool IsValidColor(short colorIndex)
        {
            // The range 0 to 256 covers ACI ByBlock (0), the numbered colours 1 to 255 and ByLayer
            // (256).
            return colorIndex >= 0 && colorIndex <= 256;
        }

        private static Color GetLayerColor(ObjectId layerId)
        {
            // Needs an active top transaction on the layer's database. Returns null when the id is
            // not reported readable or does not open as a LayerTableRecord.
            if (WrapperUtilities.IsReadable(layerId))
            {
                var layer = layerId.Database.TransactionManager.TopTransaction.GetObject(
                    layerId, OpenMode.ForRead) as LayerTableRecord;
                if (layer != null)
                    return layer.Color;
            }

            return null;
        }

        private IntPtr _markerId = IntPtr.Zero;
        public override void SetSelectionMarker(IntPtr markerId)
        {
            _markerId = markerId;
        }

        public override Fill Fill { get; set; }

        public override ObjectId LineType { get; set; }


        private ObjectId _layer;
        public override ObjectId Layer
        {
            get { return _layer; }
            set { _layer = value; }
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
    }
}
