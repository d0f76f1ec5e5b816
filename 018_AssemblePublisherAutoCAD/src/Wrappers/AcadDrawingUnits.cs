/*
 * Derives unit names from the database's insertion units and turns those names back into
 * conversion factors to feet. The distance name is also the geometry unit, and the area and volume
 * names put "Square" or "Cubic" in front of it. ToAssembleUnits handles a few units explicitly,
 * throws for undefined units, and otherwise builds the name from the enum name.
 * GetScaleFactorToFeet reverses that mapping, first through fixed names and then by trying every
 * defined unit.
 */
using Assemble.Domain.Utility;
using Assemble.Publisher.Common.Publishing;
using Autodesk.AutoCAD.DatabaseServices;
using System;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    public class AcadDrawingUnits : IDrawingUnits
    {
        /// <summary>
        /// Throws when the drawing's insertion units are undefined, because ToAssembleUnits does
        /// so.
        /// </summary>
        public AcadDrawingUnits(Database database)
        {
            Distance = ToAssembleUnits(database.Insunits);
            // E.g. a distance of "Meter" gives "Square Meter" here and "Cubic Meter" for volume.
            Area = "Square " + Distance;
            Volume = "Cubic " + Distance;
            GeometryUnits = Distance;
        }

        public string Distance { get; }

        public string Area { get; }

        public string Volume { get; }

        public string GeometryUnits { get; }

        public static string ToAssembleUnits(UnitsValue acadUnits)
        {
            switch (acadUnits)
            {
                // These cases need explicit names because trimming trailing s alone would leave
                // "Feet" unchanged and turn "Inches" into "Inche".
                case UnitsValue.Feet:
                    return "Foot";

                case UnitsValue.Inches:
                    return "Inch";

                case UnitsValue.MicroInches:
                    return "Micro Inch";

                case UnitsValue.Undefined:
                    throw new Exception("Please follow these steps to set the drawing insertion units and then publish again:\n\n" +
                        "    - Select the 'A' in the top left corner\n" +
                        "    - Select 'Drawing Utilities'\n" +
                        "    - Select 'Units'\n" +
                        "    - Set 'Insertion Scale' to 'Inches' or 'Millimeters'\n" +
                        "    - Select 'OK' to accept\n" +
                        "    - Save the drawing");
            }
            // TrimEnd removes every trailing 's', e.g. "Meters" becomes "Meter" and "Mils" becomes
            // "Mil".
            return acadUnits.ToString().SplitUpperCaseToString().TrimEnd('s');
        }

        /// <summary>
        /// Feet per geometry unit; GetPublishTransform inverts it to turn feet into drawing units.
        /// </summary>
        public double GeometryScaleFactorToFeet
        {
            get
            {
                return GetScaleFactorToFeet(GeometryUnits);
            }
        }

        /// <summary>
        /// Returns the number of feet in one unit, for example "Inch" gives 1/12. Other names that
        /// ToAssembleUnits can produce are matched back to their unit; any other name throws.
        /// </summary>
        public static double GetScaleFactorToFeet(string distanceUnits)
        {
            double scaleFactor;
            switch (distanceUnits)
            {
                // Feet need no conversion, so the factor is exactly 1.0.
                case "Foot":
                    scaleFactor = 1.0;
                    break;

                case "Angstrom":
                    scaleFactor = UnitsConverter.GetConversionFactor(UnitsValue.Angstroms, UnitsValue.Feet);
                    break;

                case "Astronomical":
                    scaleFactor = UnitsConverter.GetConversionFactor(UnitsValue.Astronomical, UnitsValue.Feet);
                    break;

                case "Centimeter":
                    scaleFactor = UnitsConverter.GetConversionFactor(UnitsValue.Centimeters, UnitsValue.Feet);
                    break;

                case "Decimeter":
                    scaleFactor = UnitsConverter.GetConversionFactor(UnitsValue.Decimeters, UnitsValue.Feet);
                    break;

                case "Gigameter":
                    scaleFactor = UnitsConverter.GetConversionFactor(UnitsValue.Gigameters, UnitsValue.Feet);
                    break;

                case "Hectometer":
                    scaleFactor = UnitsConverter.GetConversionFactor(UnitsValue.Hectometers, UnitsValue.Feet);
                    break;

                case "Inch":
                    scaleFactor = UnitsConverter.GetConversionFactor(UnitsValue.Inches, UnitsValue.Feet);
                    break;

                case "Kilometer":
                    scaleFactor = UnitsConverter.GetConversionFactor(UnitsValue.Kilometers, UnitsValue.Feet);
                    break;

                case "Light Year":
                    scaleFactor = UnitsConverter.GetConversionFactor(UnitsValue.LightYears, UnitsValue.Feet);
                    break;

                case "Meter":
                    scaleFactor = UnitsConverter.GetConversionFactor(UnitsValue.Meters, UnitsValue.Feet);
                    break;

                case "Micron":
                    scaleFactor = UnitsConverter.GetConversionFactor(UnitsValue.Microns, UnitsValue.Feet);
                    break;

                case "Mile":
                    scaleFactor = UnitsConverter.GetConversionFactor(UnitsValue.Miles, UnitsValue.Feet);
                    break;

                case "Millimeter":
                    scaleFactor = UnitsConverter.GetConversionFactor(UnitsValue.Millimeters, UnitsValue.Feet);
                    break;

                case "Mil":
                    scaleFactor = UnitsConverter.GetConversionFactor(UnitsValue.Mils, UnitsValue.Feet);
                    break;

                case "Parsec":
                    scaleFactor = UnitsConverter.GetConversionFactor(UnitsValue.Parsecs, UnitsValue.Feet);
                    break;

                case "Yard":
                    scaleFactor = UnitsConverter.GetConversionFactor(UnitsValue.Yards, UnitsValue.Feet);
                    break;

                default:
                    // Tries each unit in turn and returns the factor of the first one whose
                    // generated name equals the input.
                    foreach (UnitsValue units in Enum.GetValues(typeof(UnitsValue)))
                    {
                        // Undefined is skipped because ToAssembleUnits would throw for it and end
                        // the search.
                        if (units != UnitsValue.Undefined && ToAssembleUnits(units) == distanceUnits)
                            return UnitsConverter.GetConversionFactor(units, UnitsValue.Feet);
                    }
                    // Reached only when no unit produces this name.
                    throw new ArgumentException("Unknown/unsupported units: " + distanceUnits);
            }
            return scaleFactor;
        }
    }
}
