// A stand-in for the AutoCAD colour types (AcDbMgd, Autodesk.AutoCAD.Colors), written from the callers in the AutoCAD plug-in.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod : byte
    {
        ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195, ByPen = 196, Foreground = 197, LayerOff = 198, LayerFrozen = 199, None = 200
    }

    public struct EntityColor
    {
        public EntityColor(ColorMethod method, short colorIndex) { ColorMethod = method; ColorIndex = colorIndex; }
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock || ColorIndex == 0;
    }

    public sealed class Color
    {
        // The first ten AutoCAD colour index entries; the rest map to grey here.
        private static readonly int[] Aci = { 0x000000, 0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF, 0xFFFFFF, 0x808080, 0xC0C0C0 };
        private readonly EntityColor _color;

        private Color(EntityColor color) { _color = color; }

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) => new Color(new EntityColor(colorMethod, colorIndex));
        public static Color FromEntityColor(EntityColor color) => new Color(color);

        public ColorMethod ColorMethod => _color.ColorMethod;
        public short ColorIndex => _color.ColorIndex;
        internal EntityColor EntityColor => _color;

        public System.Drawing.Color ColorValue
        {
            get
            {
                var rgb = _color.ColorIndex >= 0 && _color.ColorIndex < Aci.Length ? Aci[_color.ColorIndex] : 0x808080;
                return System.Drawing.Color.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
            }
        }
    }

    public struct Transparency
    {
        public Transparency(byte alpha) { Alpha = alpha; }
        public byte Alpha { get; }
    }

    public class EntityColorCollection : List<EntityColor> { }
    public class TransparencyCollection : List<Transparency> { }
}
