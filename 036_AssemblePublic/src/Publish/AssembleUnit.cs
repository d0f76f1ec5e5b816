/*
 * Units that IAssembleProperty.Unit can carry, in groups of length, area, volume, count, money,
 * weight, angle, temperature, flow, voltage and power.
 */
namespace Assemble.Public.Publish
{
    public enum AssembleUnit
    {
        /// <summary>
        /// Numbers are implicit, from None at 0 to Kilowatt at 46, so adding a unit anywhere but
        /// the end shifts every later value.
        /// </summary>
        None,
        Inch,
        Foot,
        Yard,
        Millimeter,
        Centimeter,
        Meter,
        SquareFoot,
        SquareInch,
        SquareYard,
        SquareCentimeter,
        SquareDecimeter,
        SquareMeter,
        SquareMillimeter,
        CubicInch,
        CubicFoot,
        CubicYard,
        Gallon,
        CubicMillimeter,
        CubicCentimeter,
        CubicDecimeter,
        CubicMeter,
        Liter,
        Each,
        Money,
        Pound,
        Ton,
        Kilogram,
        Tonne,
        Degrees,
        Radians,
        Fahrenheit,
        Celsius,
        CubicFeetPerSecond,
        CubicFeetPerMinute,
        GallonsPerMinute,
        GallonsPerHour,
        CubicMetersPerSecond,
        CubicMetersPerMinute,
        CubicMetersPerHour,
        LitersPerSecond,
        LitersPerMinute,
        Milivolt,
        Volt,
        Kilovolt,
        Watt,
        Kilowatt
    }
}
