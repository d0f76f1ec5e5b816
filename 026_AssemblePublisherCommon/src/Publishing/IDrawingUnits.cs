/*
 * Unit labels for distance, area, volume and geometry, plus a factor that scales geometry to feet.
 */
namespace Assemble.Publisher.Common.Publishing
{
    public interface IDrawingUnits
    {
        string Distance { get; }
        string Area { get; }
        string Volume { get; }
        string GeometryUnits { get; }
        double GeometryScaleFactorToFeet { get; }
    }
}
