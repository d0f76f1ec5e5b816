/*
 * Plain data holder for a drawing's unit names for distance, area, volume and geometry, plus a
 * numeric scale factor to feet.
 */
namespace Assemble.Publisher.Common.Publishing
{
    public class DrawingUnits : IDrawingUnits
    {
        public string Distance { get; set; }
        public string Area { get; set; }
        public string Volume { get; set; }
        public string GeometryUnits { get; set; }
        public double GeometryScaleFactorToFeet { get; set; }
    }
}
