/*
 * Reports readable names for a Revit spec and display unit pair through two properties. Both
 * constructors first fill two instance dictionaries that tie ForgeTypeId values to members of the
 * legacy UnitType and DisplayUnitType enums. The second constructor then stores the FormatOptions
 * and spec id that the properties read. UnitTypeName looks the stored spec up in the UnitType
 * table and returns the enum name with its "UT_" text removed, or asks UnitUtils for the spec's
 * catalog string when the table has no entry. UnitName does the same for the unit read from
 * FormatOptions, keeps the full enum name, and otherwise falls back to the ForgeTypeId's own
 * ToString text.
 */
using System.Collections.Generic;
using Assemble.Dto.Contracts.Interfaces;
using Autodesk.Revit.DB;

namespace Assemble.Publisher.Revit.Wrappers
{
    /// <summary>
    /// Each instance builds its own copy of both lookup tables in the constructor and reads them
    /// only through the two name properties. Nothing outside the class can change the tables,
    /// because they are private and only the two Create methods add to them. For the properties to
    /// work, the instance must be made with the two-argument constructor.
    /// </summary>
    public class RevitUnitSetting : IUnitSetting
    {
        /// <summary>
        /// Gives UnitName the display unit to report. It is set only by the two-argument
        /// constructor and stays null after the parameterless one, so UnitName then fails on its
        /// first line with a NullReferenceException.
        /// </summary>
        private readonly FormatOptions _formatOptions;
        /// <summary>
        /// Despite its name, this id is matched against the SpecTypeId keys of _oldRevitUnitType
        /// and is passed to GetTypeCatalogStringForSpec, so callers must pass a spec id here, not a
        /// unit id. It stays null after the parameterless constructor.
        /// </summary>
        private readonly ForgeTypeId _unitType;
        /// <summary>
        /// Maps a spec ForgeTypeId to its legacy UnitType member. Only UnitTypeName reads it. Keys
        /// must be unique because Dictionary.Add throws on a repeated key, but values may repeat.
        /// Lookups match keys through ForgeTypeId's Equals and GetHashCode.
        /// </summary>
        private Dictionary<ForgeTypeId, UnitType> _oldRevitUnitType = new Dictionary<ForgeTypeId, UnitType>();
        /// <summary>
        /// Maps a unit ForgeTypeId to its legacy DisplayUnitType member, and only UnitName reads
        /// it. The same rules as the spec table apply: unique keys, values free to repeat, and
        /// matching through ForgeTypeId equality.
        /// </summary>
        private Dictionary<ForgeTypeId, DisplayUnitType> _oldRevitDisplayUnitType = new Dictionary<ForgeTypeId, DisplayUnitType>();

        /// <summary>
        /// Fills the unit table with one Add per unit. The order of the calls does not matter for
        /// lookups, but any key that is already present makes Add throw an ArgumentException. That
        /// would abort the constructor, so a new entry must use a key not listed here.
        /// </summary>
        private void CreateDisplayUnitMap()
        {
            // Example: when FormatOptions reports UnitTypeId.StationingFeet, UnitName finds this
            // entry and returns "DUT_STATION_FEET". Unlike UnitTypeName, it keeps the enum prefix.
            _oldRevitDisplayUnitType.Add(UnitTypeId.StationingFeet, DisplayUnitType.DUT_STATION_FEET);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Meganewtons, DisplayUnitType.DUT_MEGANEWTONS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Kilonewtons, DisplayUnitType.DUT_KILONEWTONS);
            // The reported text always comes from the enum member, not the key. A value in
            // dekanewtons therefore yields "DUT_DECANEWTONS", spelled as the enum spells it.
            _oldRevitDisplayUnitType.Add(UnitTypeId.Dekanewtons, DisplayUnitType.DUT_DECANEWTONS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Newtons, DisplayUnitType.DUT_NEWTONS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Horsepower, DisplayUnitType.DUT_HORSEPOWER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KilovoltAmperes, DisplayUnitType.DUT_KILOVOLT_AMPERES);
            _oldRevitDisplayUnitType.Add(UnitTypeId.VoltAmperes, DisplayUnitType.DUT_VOLT_AMPERES);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Lumens, DisplayUnitType.DUT_LUMENS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Candelas, DisplayUnitType.DUT_CANDELAS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.CandelasPerSquareMeter, DisplayUnitType.DUT_CANDELAS_PER_SQUARE_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Footlamberts, DisplayUnitType.DUT_FOOTLAMBERTS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Footcandles, DisplayUnitType.DUT_FOOTCANDLES);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Lux, DisplayUnitType.DUT_LUX);
            // CyclesPerSecond and Hertz on the next line are separate keys with separate enum
            // members, so the two units report different names.
            _oldRevitDisplayUnitType.Add(UnitTypeId.CyclesPerSecond, DisplayUnitType.DUT_CYCLES_PER_SECOND);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Hertz, DisplayUnitType.DUT_HERTZ);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Millivolts, DisplayUnitType.DUT_MILLIVOLTS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Kilovolts, DisplayUnitType.DUT_KILOVOLTS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Volts, DisplayUnitType.DUT_VOLTS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Milliamperes, DisplayUnitType.DUT_MILLIAMPERES);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Kiloamperes, DisplayUnitType.DUT_KILOAMPERES);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Amperes, DisplayUnitType.DUT_AMPERES);
            _oldRevitDisplayUnitType.Add(UnitTypeId.UsGallonsPerHour, DisplayUnitType.DUT_GALLONS_US_PER_HOUR);
            _oldRevitDisplayUnitType.Add(UnitTypeId.UsGallonsPerMinute, DisplayUnitType.DUT_GALLONS_US_PER_MINUTE);
            _oldRevitDisplayUnitType.Add(UnitTypeId.CubicMetersPerHour, DisplayUnitType.DUT_CUBIC_METERS_PER_HOUR);
            _oldRevitDisplayUnitType.Add(UnitTypeId.CubicMetersPerSecond, DisplayUnitType.DUT_CUBIC_METERS_PER_SECOND);
            _oldRevitDisplayUnitType.Add(UnitTypeId.LitersPerSecond, DisplayUnitType.DUT_LITERS_PER_SECOND);
            _oldRevitDisplayUnitType.Add(UnitTypeId.CubicFeetPerMinute, DisplayUnitType.DUT_CUBIC_FEET_PER_MINUTE);
            // Kips and the other kip-based units further down map one to one to their DUT_
            // members, the same way as the metric force units above.
            _oldRevitDisplayUnitType.Add(UnitTypeId.Kips, DisplayUnitType.DUT_KIPS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.CentimetersPerMinute, DisplayUnitType.DUT_CENTIMETERS_PER_MINUTE);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KilogramsForce, DisplayUnitType.DUT_KILOGRAMS_FORCE);
            _oldRevitDisplayUnitType.Add(UnitTypeId.PoundsForce, DisplayUnitType.DUT_POUNDS_FORCE);
            _oldRevitDisplayUnitType.Add(UnitTypeId.SquareMetersPerKilonewton, DisplayUnitType.DUT_SQUARE_METERS_PER_KILONEWTON);
            _oldRevitDisplayUnitType.Add(UnitTypeId.FeetPerKip, DisplayUnitType.DUT_FEET_PER_KIP);
            _oldRevitDisplayUnitType.Add(UnitTypeId.MetersPerKilonewton, DisplayUnitType.DUT_METERS_PER_KILONEWTON);
            // The moment units that follow pair each ForgeTypeId with the DUT_ member of the same
            // wording. They differ only in the "FORCE" and "METERS" word order the enum uses.
            _oldRevitDisplayUnitType.Add(UnitTypeId.PoundForceFeet, DisplayUnitType.DUT_POUND_FORCE_FEET);
            _oldRevitDisplayUnitType.Add(UnitTypeId.TonneForceMeters, DisplayUnitType.DUT_TONNE_FORCE_METERS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KilogramForceMeters, DisplayUnitType.DUT_KILOGRAM_FORCE_METERS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KipFeet, DisplayUnitType.DUT_KIP_FEET);
            _oldRevitDisplayUnitType.Add(UnitTypeId.MeganewtonMeters, DisplayUnitType.DUT_MEGANEWTON_METERS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KilonewtonMeters, DisplayUnitType.DUT_KILONEWTON_METERS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.DekanewtonMeters, DisplayUnitType.DUT_DECANEWTON_METERS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.NewtonMeters, DisplayUnitType.DUT_NEWTON_METERS);
            // The area-force units up to the next block follow the same one-to-one pattern, with
            // one key per imperial or metric unit.
            _oldRevitDisplayUnitType.Add(UnitTypeId.PoundsForcePerSquareFoot, DisplayUnitType.DUT_POUNDS_FORCE_PER_SQUARE_FOOT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.TonnesForcePerSquareMeter, DisplayUnitType.DUT_TONNES_FORCE_PER_SQUARE_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KilogramsForcePerSquareMeter, DisplayUnitType.DUT_KILOGRAMS_FORCE_PER_SQUARE_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KipsPerSquareFoot, DisplayUnitType.DUT_KIPS_PER_SQUARE_FOOT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.MeganewtonsPerSquareMeter, DisplayUnitType.DUT_MEGANEWTONS_PER_SQUARE_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KilonewtonsPerSquareMeter, DisplayUnitType.DUT_KILONEWTONS_PER_SQUARE_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.DekanewtonsPerSquareMeter, DisplayUnitType.DUT_DECANEWTONS_PER_SQUARE_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.NewtonsPerSquareMeter, DisplayUnitType.DUT_NEWTONS_PER_SQUARE_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.PoundsForcePerFoot, DisplayUnitType.DUT_POUNDS_FORCE_PER_FOOT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.TonnesForcePerMeter, DisplayUnitType.DUT_TONNES_FORCE_PER_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KilogramsForcePerMeter, DisplayUnitType.DUT_KILOGRAMS_FORCE_PER_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KipsPerFoot, DisplayUnitType.DUT_KIPS_PER_FOOT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.MeganewtonsPerMeter, DisplayUnitType.DUT_MEGANEWTONS_PER_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KilonewtonsPerMeter, DisplayUnitType.DUT_KILONEWTONS_PER_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.DekanewtonsPerMeter, DisplayUnitType.DUT_DECANEWTONS_PER_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.NewtonsPerMeter, DisplayUnitType.DUT_NEWTONS_PER_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.TonnesForce, DisplayUnitType.DUT_TONNES_FORCE);
            // Speed units start here. Each has its own entry, so MetersPerSecond and FeetPerMinute
            // do not share a reported name.
            _oldRevitDisplayUnitType.Add(UnitTypeId.MetersPerSecond, DisplayUnitType.DUT_METERS_PER_SECOND);
            _oldRevitDisplayUnitType.Add(UnitTypeId.FeetPerMinute, DisplayUnitType.DUT_FEET_PER_MINUTE);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Rankine, DisplayUnitType.DUT_RANKINE);
            // DegreesMinutes and Degrees on the next line are distinct keys. Degrees reports
            // "DUT_DECIMAL_DEGREES", so the returned text need not repeat the key's own wording.
            _oldRevitDisplayUnitType.Add(UnitTypeId.DegreesMinutes, DisplayUnitType.DUT_DEGREES_AND_MINUTES);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Degrees, DisplayUnitType.DUT_DECIMAL_DEGREES);
            _oldRevitDisplayUnitType.Add(UnitTypeId.UsGallons, DisplayUnitType.DUT_GALLONS_US);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Liters, DisplayUnitType.DUT_LITERS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.CubicMillimeters, DisplayUnitType.DUT_CUBIC_MILLIMETERS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.CubicCentimeters, DisplayUnitType.DUT_CUBIC_CENTIMETERS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.CubicMeters, DisplayUnitType.DUT_CUBIC_METERS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.CubicInches, DisplayUnitType.DUT_CUBIC_INCHES);
            _oldRevitDisplayUnitType.Add(UnitTypeId.CubicFeet, DisplayUnitType.DUT_CUBIC_FEET);
            _oldRevitDisplayUnitType.Add(UnitTypeId.CubicYards, DisplayUnitType.DUT_CUBIC_YARDS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Hectares, DisplayUnitType.DUT_HECTARES);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Acres, DisplayUnitType.DUT_ACRES);
            _oldRevitDisplayUnitType.Add(UnitTypeId.SquareMillimeters, DisplayUnitType.DUT_SQUARE_MILLIMETERS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.SquareCentimeters, DisplayUnitType.DUT_SQUARE_CENTIMETERS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.SquareMeters, DisplayUnitType.DUT_SQUARE_METERS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.SquareInches, DisplayUnitType.DUT_SQUARE_INCHES);
            _oldRevitDisplayUnitType.Add(UnitTypeId.UsSurveyFeet, DisplayUnitType.DUT_US_SURVEY_FEET);
            _oldRevitDisplayUnitType.Add(UnitTypeId.SquareFeet, DisplayUnitType.DUT_SQUARE_FEET);
            _oldRevitDisplayUnitType.Add(UnitTypeId.MetersCentimeters, DisplayUnitType.DUT_METERS_CENTIMETERS);
            // Inches and Feet report "DUT_DECIMAL_INCHES" and "DUT_DECIMAL_FEET", which sets them
            // apart from FeetFractionalInches and FractionalInches further down.
            _oldRevitDisplayUnitType.Add(UnitTypeId.Inches, DisplayUnitType.DUT_DECIMAL_INCHES);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Feet, DisplayUnitType.DUT_DECIMAL_FEET);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Millimeters, DisplayUnitType.DUT_MILLIMETERS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Centimeters, DisplayUnitType.DUT_CENTIMETERS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Meters, DisplayUnitType.DUT_METERS);
            // Custom is mapped like any physical unit, so a custom display unit reports
            // "DUT_CUSTOM" rather than falling through to the ForgeTypeId text.
            _oldRevitDisplayUnitType.Add(UnitTypeId.Custom, DisplayUnitType.DUT_CUSTOM);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Therms, DisplayUnitType.DUT_THERMS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.FeetFractionalInches, DisplayUnitType.DUT_FEET_FRACTIONAL_INCHES);
            // General, Fixed and Percentage are number formats rather than physical units. They
            // are still plain keys here and report their DUT_ names.
            _oldRevitDisplayUnitType.Add(UnitTypeId.General, DisplayUnitType.DUT_GENERAL);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Fixed, DisplayUnitType.DUT_FIXED);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Percentage, DisplayUnitType.DUT_PERCENTAGE);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KilogramsPerCubicMeter, DisplayUnitType.DUT_KILOGRAMS_PER_CUBIC_METER);
            // The absolute temperature units here are separate from the interval units near the
            // end of the table, which map to the "_DIFFERENCE" members.
            _oldRevitDisplayUnitType.Add(UnitTypeId.Kelvin, DisplayUnitType.DUT_KELVIN);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Celsius, DisplayUnitType.DUT_CELSIUS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Fahrenheit, DisplayUnitType.DUT_FAHRENHEIT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Bars, DisplayUnitType.DUT_BARS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Atmospheres, DisplayUnitType.DUT_ATMOSPHERES);
            _oldRevitDisplayUnitType.Add(UnitTypeId.MillimetersOfMercury, DisplayUnitType.DUT_MILLIMETERS_OF_MERCURY);
            // The key names a reference temperature, but the enum member does not. UnitName
            // reports "DUT_INCHES_OF_MERCURY" for this unit.
            _oldRevitDisplayUnitType.Add(UnitTypeId.InchesOfMercury32DegreesFahrenheit, DisplayUnitType.DUT_INCHES_OF_MERCURY);
            _oldRevitDisplayUnitType.Add(UnitTypeId.PoundsForcePerSquareInch, DisplayUnitType.DUT_POUNDS_FORCE_PER_SQUARE_INCH);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Megapascals, DisplayUnitType.DUT_MEGAPASCALS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Kilopascals, DisplayUnitType.DUT_KILOPASCALS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Pascals, DisplayUnitType.DUT_PASCALS);
            // As with mercury above, the water-column key carries extra wording that is absent
            // from the reported enum name.
            _oldRevitDisplayUnitType.Add(UnitTypeId.InchesOfWater60DegreesFahrenheit, DisplayUnitType.DUT_INCHES_OF_WATER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.WattsPerSquareMeter, DisplayUnitType.DUT_WATTS_PER_SQUARE_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.SquareFeetPerKip, DisplayUnitType.DUT_SQUARE_FEET_PER_KIP);
            _oldRevitDisplayUnitType.Add(UnitTypeId.WattsPerSquareFoot, DisplayUnitType.DUT_WATTS_PER_SQUARE_FOOT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.CaloriesPerSecond, DisplayUnitType.DUT_CALORIES_PER_SECOND);
            _oldRevitDisplayUnitType.Add(UnitTypeId.BritishThermalUnitsPerHour, DisplayUnitType.DUT_BRITISH_THERMAL_UNITS_PER_HOUR);
            _oldRevitDisplayUnitType.Add(UnitTypeId.BritishThermalUnitsPerSecond, DisplayUnitType.DUT_BRITISH_THERMAL_UNITS_PER_SECOND);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Kilowatts, DisplayUnitType.DUT_KILOWATTS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Watts, DisplayUnitType.DUT_WATTS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.PascalsPerMeter, DisplayUnitType.DUT_PASCALS_PER_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KilowattHours, DisplayUnitType.DUT_KILOWATT_HOURS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Joules, DisplayUnitType.DUT_JOULES);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Kilocalories, DisplayUnitType.DUT_KILOCALORIES);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Calories, DisplayUnitType.DUT_CALORIES);
            _oldRevitDisplayUnitType.Add(UnitTypeId.BritishThermalUnits, DisplayUnitType.DUT_BRITISH_THERMAL_UNITS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.PoundsMassPerCubicInch, DisplayUnitType.DUT_POUNDS_MASS_PER_CUBIC_INCH);
            _oldRevitDisplayUnitType.Add(UnitTypeId.PoundsMassPerCubicFoot, DisplayUnitType.DUT_POUNDS_MASS_PER_CUBIC_FOOT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KilocaloriesPerSecond, DisplayUnitType.DUT_KILOCALORIES_PER_SECOND);
            _oldRevitDisplayUnitType.Add(UnitTypeId.CubicMetersPerKilonewton, DisplayUnitType.DUT_CUBIC_METERS_PER_KILONEWTON);
            _oldRevitDisplayUnitType.Add(UnitTypeId.CubicFeetPerKip, DisplayUnitType.DUT_CUBIC_FEET_PER_KIP);
            // The inverse units map to "DUT_INV_" members, so the text UnitName reports uses that
            // prefix instead of the key's "Inverse" wording.
            _oldRevitDisplayUnitType.Add(UnitTypeId.InverseKilonewtons, DisplayUnitType.DUT_INV_KILONEWTONS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Gradians, DisplayUnitType.DUT_GRADS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Radians, DisplayUnitType.DUT_RADIANS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.PoundsMassPerFoot, DisplayUnitType.DUT_POUNDS_MASS_PER_FOOT);
            // KilogramsPerMeter reports "DUT_KILOGRAMS_MASS_PER_METER". The reported name adds
            // "MASS" even though the key does not contain it.
            _oldRevitDisplayUnitType.Add(UnitTypeId.KilogramsPerMeter, DisplayUnitType.DUT_KILOGRAMS_MASS_PER_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.SquareMetersPerMeter, DisplayUnitType.DUT_SQUARE_METERS_PER_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.SquareCentimetersPerMeter, DisplayUnitType.DUT_SQUARE_CENTIMETERS_PER_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.SquareMillimetersPerMeter, DisplayUnitType.DUT_SQUARE_MILLIMETERS_PER_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.SquareInchesPerFoot, DisplayUnitType.DUT_SQUARE_INCHES_PER_FOOT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.SquareFeetPerFoot, DisplayUnitType.DUT_SQUARE_FEET_PER_FOOT);
            // The powered length units in this block each get one entry per length unit, for both
            // the sixth and the fourth power.
            _oldRevitDisplayUnitType.Add(UnitTypeId.MetersToTheSixthPower, DisplayUnitType.DUT_METERS_TO_THE_SIXTH_POWER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.CentimetersToTheSixthPower, DisplayUnitType.DUT_CENTIMETERS_TO_THE_SIXTH_POWER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.MillimetersToTheSixthPower, DisplayUnitType.DUT_MILLIMETERS_TO_THE_SIXTH_POWER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.InchesToTheSixthPower, DisplayUnitType.DUT_INCHES_TO_THE_SIXTH_POWER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.FeetToTheSixthPower, DisplayUnitType.DUT_FEET_TO_THE_SIXTH_POWER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.MetersToTheFourthPower, DisplayUnitType.DUT_METERS_TO_THE_FOURTH_POWER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.CentimetersToTheFourthPower, DisplayUnitType.DUT_CENTIMETERS_TO_THE_FOURTH_POWER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.MillimetersToTheFourthPower, DisplayUnitType.DUT_MILLIMETERS_TO_THE_FOURTH_POWER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.InchesToTheFourthPower, DisplayUnitType.DUT_INCHES_TO_THE_FOURTH_POWER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.FeetToTheFourthPower, DisplayUnitType.DUT_FEET_TO_THE_FOURTH_POWER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.MilesPerSecondSquared, DisplayUnitType.DUT_MILES_PER_SECOND_SQUARED);
            _oldRevitDisplayUnitType.Add(UnitTypeId.FeetPerSecondSquared, DisplayUnitType.DUT_FEET_PER_SECOND_SQUARED);
            _oldRevitDisplayUnitType.Add(UnitTypeId.InchesPerSecondSquared, DisplayUnitType.DUT_INCHES_PER_SECOND_SQUARED);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KilometersPerSecondSquared, DisplayUnitType.DUT_KILOMETERS_PER_SECOND_SQUARED);
            _oldRevitDisplayUnitType.Add(UnitTypeId.MetersPerSecondSquared, DisplayUnitType.DUT_METERS_PER_SECOND_SQUARED);
            // Tonnes and Kilograms on the following lines report the "_MASS" members, which keeps
            // them apart from the force units such as TonnesForce.
            _oldRevitDisplayUnitType.Add(UnitTypeId.PoundsMass, DisplayUnitType.DUT_POUNDS_MASS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Tonnes, DisplayUnitType.DUT_TONNES_MASS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Kilograms, DisplayUnitType.DUT_KILOGRAMS_MASS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.RadiansPerSecond, DisplayUnitType.DUT_RADIANS_PER_SECOND);
            // Milliseconds reports "DUT_MILISECONDS", exactly as that enum member is spelled,
            // because the name is produced by the enum's ToString.
            _oldRevitDisplayUnitType.Add(UnitTypeId.Milliseconds, DisplayUnitType.DUT_MILISECONDS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Seconds, DisplayUnitType.DUT_SECONDS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Minutes, DisplayUnitType.DUT_MINUTES);
            _oldRevitDisplayUnitType.Add(UnitTypeId.StationingMeters, DisplayUnitType.DUT_STATIONING_METERS);
            // The four interval units map to "_DIFFERENCE" members. A temperature difference in
            // Celsius therefore reports "DUT_CELSIUS_DIFFERENCE", not "DUT_CELSIUS".
            _oldRevitDisplayUnitType.Add(UnitTypeId.RankineInterval, DisplayUnitType.DUT_RANKINE_DIFFERENCE);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KelvinInterval, DisplayUnitType.DUT_KELVIN_DIFFERENCE);
            _oldRevitDisplayUnitType.Add(UnitTypeId.CelsiusInterval, DisplayUnitType.DUT_CELSIUS_DIFFERENCE);
            _oldRevitDisplayUnitType.Add(UnitTypeId.FahrenheitInterval, DisplayUnitType.DUT_FAHRENHEIT_DIFFERENCE);
            _oldRevitDisplayUnitType.Add(UnitTypeId.LitersPerMinute, DisplayUnitType.DUT_LITERS_PER_MINUTE);
            _oldRevitDisplayUnitType.Add(UnitTypeId.UsTonnesForce, DisplayUnitType.DUT_USTONNES_FORCE);
            _oldRevitDisplayUnitType.Add(UnitTypeId.UsTonnesMass, DisplayUnitType.DUT_USTONNES_MASS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.MicroinchesPerInchDegreeFahrenheit, DisplayUnitType.DUT_MICROINCHES_PER_INCH_FAHRENHEIT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.MicrometersPerMeterDegreeCelsius, DisplayUnitType.DUT_MICROMETERS_PER_METER_CELSIUS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.JoulesPerKilogramDegreeCelsius, DisplayUnitType.DUT_JOULES_PER_KILOGRAM_CELSIUS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Decimeters, DisplayUnitType.DUT_DECIMETERS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.PerMille, DisplayUnitType.DUT_PER_MILLE);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KilojoulesPerKelvin, DisplayUnitType.DUT_KILOJOULES_PER_KELVIN);
            _oldRevitDisplayUnitType.Add(UnitTypeId.GrainsPerHourSquareFootInchMercury, DisplayUnitType.DUT_GRAINS_PER_HOUR_SQUARE_FOOT_INCH_MERCURY);
            _oldRevitDisplayUnitType.Add(UnitTypeId.BritishThermalUnitsPerPoundDegreeFahrenheit, DisplayUnitType.DUT_BRITISH_THERMAL_UNITS_PER_POUND_FAHRENHEIT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.BritishThermalUnitsPerHourFootDegreeFahrenheit, DisplayUnitType.DUT_BRITISH_THERMAL_UNITS_PER_HOUR_FOOT_FAHRENHEIT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.OhmMeters, DisplayUnitType.DUT_OHM_METERS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.NanogramsPerPascalSecondSquareMeter, DisplayUnitType.DUT_NANOGRAMS_PER_PASCAL_SECOND_SQUARE_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.JoulesPerGram, DisplayUnitType.DUT_JOULES_PER_GRAM);
            _oldRevitDisplayUnitType.Add(UnitTypeId.JoulesPerGramDegreeCelsius, DisplayUnitType.DUT_JOULES_PER_GRAM_CELSIUS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.WattsPerMeterKelvin, DisplayUnitType.DUT_WATTS_PER_METER_KELVIN);
            _oldRevitDisplayUnitType.Add(UnitTypeId.PoundsMassPerSquareFoot, DisplayUnitType.DUT_POUNDS_MASS_PER_SQUARE_FOOT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KilogramsPerSquareMeter, DisplayUnitType.DUT_KILOGRAMS_MASS_PER_SQUARE_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Kilojoules, DisplayUnitType.DUT_KILOJOULES);
            _oldRevitDisplayUnitType.Add(UnitTypeId.MilesPerHour, DisplayUnitType.DUT_MILES_PER_HOUR);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KilometersPerHour, DisplayUnitType.DUT_KILOMETERS_PER_HOUR);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Hours, DisplayUnitType.DUT_HOURS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.BritishThermalUnitsPerPound, DisplayUnitType.DUT_BRITISH_THERMAL_UNITS_PER_POUND);
            _oldRevitDisplayUnitType.Add(UnitTypeId.InchesOfWater60DegreesFahrenheitPer100Feet, DisplayUnitType.DUT_INCHES_OF_WATER_PER_100FT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.JoulesPerKelvin, DisplayUnitType.DUT_JOULES_PER_KELVIN);
            _oldRevitDisplayUnitType.Add(UnitTypeId.SquareMeterKelvinsPerWatt, DisplayUnitType.DUT_SQUARE_METER_KELVIN_PER_WATT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KipFeetPerDegreePerFoot, DisplayUnitType.DUT_KIP_FEET_PER_DEGREE_PER_FOOT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KilonewtonMetersPerDegree, DisplayUnitType.DUT_KILONEWTON_METERS_PER_DEGREE);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KipFeetPerDegree, DisplayUnitType.DUT_KIP_FEET_PER_DEGREE);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KipsPerCubicFoot, DisplayUnitType.DUT_KIPS_PER_CUBIC_FOOT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KipsPerInch, DisplayUnitType.DUT_KIPS_PER_INCH);
            _oldRevitDisplayUnitType.Add(UnitTypeId.PoundsMassPerFootHour, DisplayUnitType.DUT_POUNDS_MASS_PER_FOOT_HOUR);
            _oldRevitDisplayUnitType.Add(UnitTypeId.PoundForceFeetPerFoot, DisplayUnitType.DUT_POUND_FORCE_FEET_PER_FOOT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.TonneForceMetersPerMeter, DisplayUnitType.DUT_TONNE_FORCE_METERS_PER_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KilogramForceMetersPerMeter, DisplayUnitType.DUT_KILOGRAM_FORCE_METERS_PER_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KipFeetPerFoot, DisplayUnitType.DUT_KIP_FEET_PER_FOOT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.MeganewtonMetersPerMeter, DisplayUnitType.DUT_MEGANEWTON_METERS_PER_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KilonewtonMetersPerMeter, DisplayUnitType.DUT_KILONEWTON_METERS_PER_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.DekanewtonMetersPerMeter, DisplayUnitType.DUT_DECANEWTON_METERS_PER_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.NewtonMetersPerMeter, DisplayUnitType.DUT_NEWTON_METERS_PER_METER);
            // InverseDegreesCelsius and InverseDegreesFahrenheit report "DUT_INV_CELSIUS" and
            // "DUT_INV_FAHRENHEIT".
            _oldRevitDisplayUnitType.Add(UnitTypeId.InverseDegreesCelsius, DisplayUnitType.DUT_INV_CELSIUS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.InverseDegreesFahrenheit, DisplayUnitType.DUT_INV_FAHRENHEIT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KipsPerCubicInch, DisplayUnitType.DUT_KIPS_PER_CUBIC_INCH);
            _oldRevitDisplayUnitType.Add(UnitTypeId.PoundsForcePerCubicFoot, DisplayUnitType.DUT_POUNDS_FORCE_PER_CUBIC_FOOT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KilonewtonsPerCubicMeter, DisplayUnitType.DUT_KILONEWTONS_PER_CUBIC_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KipsPerSquareInch, DisplayUnitType.DUT_KIPS_PER_SQUARE_INCH);
            _oldRevitDisplayUnitType.Add(UnitTypeId.FeetPerSecond, DisplayUnitType.DUT_FEET_PER_SECOND);
            _oldRevitDisplayUnitType.Add(UnitTypeId.Centipoises, DisplayUnitType.DUT_CENTIPOISES);
            _oldRevitDisplayUnitType.Add(UnitTypeId.PoundsMassPerFootSecond, DisplayUnitType.DUT_POUNDS_MASS_PER_FOOT_SECOND);
            _oldRevitDisplayUnitType.Add(UnitTypeId.PascalSeconds, DisplayUnitType.DUT_PASCAL_SECONDS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.FeetOfWater39_2DegreesFahrenheit, DisplayUnitType.DUT_FEET_OF_WATER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.FeetOfWater39_2DegreesFahrenheitPer100Feet, DisplayUnitType.DUT_FEET_OF_WATER_PER_100FT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.InverseKips, DisplayUnitType.DUT_INV_KIPS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KilonewtonMetersPerDegreePerMeter, DisplayUnitType.DUT_KILONEWTON_METERS_PER_DEGREE_PER_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.WattsPerSquareMeterKelvin, DisplayUnitType.DUT_WATTS_PER_SQUARE_METER_KELVIN);
            _oldRevitDisplayUnitType.Add(UnitTypeId.BritishThermalUnitsPerHourSquareFootDegreeFahrenheit, DisplayUnitType.DUT_BRITISH_THERMAL_UNITS_PER_HOUR_SQUARE_FOOT_FAHRENHEIT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.CubicFeetPerMinuteSquareFoot, DisplayUnitType.DUT_CUBIC_FEET_PER_MINUTE_SQUARE_FOOT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.HourSquareFootDegreesFahrenheitPerBritishThermalUnit, DisplayUnitType.DUT_HOUR_SQUARE_FOOT_FAHRENHEIT_PER_BRITISH_THERMAL_UNIT);
            // The slope and ratio units here and near the end each have their own key and enum
            // member, so every slope format reports a distinct name.
            _oldRevitDisplayUnitType.Add(UnitTypeId.RiseDividedBy10Feet, DisplayUnitType.DUT_RISE_OVER_10_FEET);
            _oldRevitDisplayUnitType.Add(UnitTypeId.OneToRatio, DisplayUnitType.DUT_1_RATIO);
            _oldRevitDisplayUnitType.Add(UnitTypeId.RiseDividedBy120Inches, DisplayUnitType.DUT_RISE_OVER_120_INCHES);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KilonewtonsPerSquareMillimeter, DisplayUnitType.DUT_KILONEWTONS_PER_SQUARE_MILLIMETER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.NewtonsPerSquareMillimeter, DisplayUnitType.DUT_NEWTONS_PER_SQUARE_MILLIMETER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.KilonewtonsPerSquareCentimeter, DisplayUnitType.DUT_KILONEWTONS_PER_SQUARE_CENTIMETER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.SquareFeetPer1000BritishThermalUnitsPerHour, DisplayUnitType.DUT_SQUARE_FEET_PER_THOUSAND_BRITISH_THERMAL_UNITS_PER_HOUR);
            _oldRevitDisplayUnitType.Add(UnitTypeId.LumensPerWatt, DisplayUnitType.DUT_LUMENS_PER_WATT);
            // UnitTypeId.Currency is a key of this unit table only. SpecTypeId.Currency is listed
            // separately in the spec table, so the two entries do not collide.
            _oldRevitDisplayUnitType.Add(UnitTypeId.Currency, DisplayUnitType.DUT_CURRENCY);
            _oldRevitDisplayUnitType.Add(UnitTypeId.SquareMetersPerKilowatt, DisplayUnitType.DUT_SQUARE_METERS_PER_KILOWATTS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.SquareFeetPerTonOfRefrigeration, DisplayUnitType.DUT_SQUARE_FEET_PER_TON_OF_REFRIGERATION);
            _oldRevitDisplayUnitType.Add(UnitTypeId.LitersPerSecondKilowatt, DisplayUnitType.DUT_LITERS_PER_SECOND_KILOWATTS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.BritishThermalUnitsPerDegreeFahrenheit, DisplayUnitType.DUT_BRITISH_THERMAL_UNIT_PER_FAHRENHEIT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.CubicFeetPerMinuteTonOfRefrigeration, DisplayUnitType.DUT_CUBIC_FEET_PER_MINUTE_TON_OF_REFRIGERATION);
            _oldRevitDisplayUnitType.Add(UnitTypeId.CubicFeetPerMinuteCubicFoot, DisplayUnitType.DUT_CUBIC_FEET_PER_MINUTE_CUBIC_FOOT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.TonsOfRefrigeration, DisplayUnitType.DUT_TON_OF_REFRIGERATION);
            _oldRevitDisplayUnitType.Add(UnitTypeId.BritishThermalUnitsPerHourCubicFoot, DisplayUnitType.DUT_BRITISH_THERMAL_UNITS_PER_HOUR_CUBIC_FOOT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.BritishThermalUnitsPerHourSquareFoot, DisplayUnitType.DUT_BRITISH_THERMAL_UNITS_PER_HOUR_SQUARE_FOOT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.WattsPerCubicMeter, DisplayUnitType.DUT_WATTS_PER_CUBIC_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.WattsPerCubicFoot, DisplayUnitType.DUT_WATTS_PER_CUBIC_FOOT);
            // RiseDividedBy1000Millimeters reports "DUT_RISE_OVER_MMS", which is shorter wording
            // than the key.
            _oldRevitDisplayUnitType.Add(UnitTypeId.RiseDividedBy1000Millimeters, DisplayUnitType.DUT_RISE_OVER_MMS);
            _oldRevitDisplayUnitType.Add(UnitTypeId.RiseDividedBy1Foot, DisplayUnitType.DUT_RISE_OVER_FOOT);
            _oldRevitDisplayUnitType.Add(UnitTypeId.RiseDividedBy12Inches, DisplayUnitType.DUT_RISE_OVER_INCHES);
            _oldRevitDisplayUnitType.Add(UnitTypeId.SlopeDegrees, DisplayUnitType.DUT_SLOPE_DEGREES);
            _oldRevitDisplayUnitType.Add(UnitTypeId.RatioTo12, DisplayUnitType.DUT_RATIO_12);
            _oldRevitDisplayUnitType.Add(UnitTypeId.RatioTo10, DisplayUnitType.DUT_RATIO_10);
            _oldRevitDisplayUnitType.Add(UnitTypeId.LitersPerSecondSquareMeter, DisplayUnitType.DUT_LITERS_PER_SECOND_SQUARE_METER);
            _oldRevitDisplayUnitType.Add(UnitTypeId.LitersPerSecondCubicMeter, DisplayUnitType.DUT_LITERS_PER_SECOND_CUBIC_METER);
            // Last entry. A unit id that is absent from the table is not an error, because
            // UnitName falls back to the id's ToString text.
            _oldRevitDisplayUnitType.Add(UnitTypeId.FractionalInches, DisplayUnitType.DUT_FRACTIONAL_INCHES);
        }

        /// <summary>
        /// Fills the spec table with one Add per spec. Keys must stay unique or Add throws and the
        /// constructor fails. Values may repeat, in which case UnitTypeName returns the same text
        /// for each key that shares a value.
        /// </summary>
        private void CreateUnitTypeMap()
        {
            // Example: for SpecTypeId.WireDiameter, UnitTypeName reads UT_WireSize and returns
            // "WireSize".
            _oldRevitUnitType.Add(SpecTypeId.WireDiameter, UnitType.UT_WireSize);
            _oldRevitUnitType.Add(SpecTypeId.DuctLiningThickness, UnitType.UT_HVAC_DuctLiningThickness);
            _oldRevitUnitType.Add(SpecTypeId.ElectricalPower, UnitType.UT_Electrical_Power);
            _oldRevitUnitType.Add(SpecTypeId.ElectricalPowerDensity, UnitType.UT_Electrical_Power_Density);
            _oldRevitUnitType.Add(SpecTypeId.HeatTransferCoefficient, UnitType.UT_HVAC_CoefficientOfHeatTransfer);
            _oldRevitUnitType.Add(SpecTypeId.ElectricalResistivity, UnitType.UT_Electrical_Resistivity);
            _oldRevitUnitType.Add(SpecTypeId.CrossSection, UnitType.UT_HVAC_CrossSection);
            _oldRevitUnitType.Add(SpecTypeId.ElectricalTemperature, UnitType.UT_Electrical_Temperature);
            _oldRevitUnitType.Add(SpecTypeId.HvacPower, UnitType.UT_HVAC_Power);
            _oldRevitUnitType.Add(SpecTypeId.Wattage, UnitType.UT_Electrical_Wattage);
            // For SpecTypeId.Force, the stripped name is "Force". Names with more underscores keep
            // them, for example "HVAC_Airflow" for AirFlow below.
            _oldRevitUnitType.Add(SpecTypeId.Force, UnitType.UT_Force);
            _oldRevitUnitType.Add(SpecTypeId.RotationalPointSpringCoefficient, UnitType.UT_RotationalPointSpringCoefficient);
            _oldRevitUnitType.Add(SpecTypeId.PointSpringCoefficient, UnitType.UT_PointSpringCoefficient);
            _oldRevitUnitType.Add(SpecTypeId.AreaDividedByHeatingLoad, UnitType.UT_HVAC_Area_Divided_By_Heating_Load);
            _oldRevitUnitType.Add(SpecTypeId.AirFlow, UnitType.UT_HVAC_Airflow);
            _oldRevitUnitType.Add(SpecTypeId.AirFlowDensity, UnitType.UT_HVAC_Airflow_Density);
            _oldRevitUnitType.Add(SpecTypeId.AirFlowDividedByVolume, UnitType.UT_HVAC_Airflow_Divided_By_Volume);
            // AreaDividedByCoolingLoad maps to the same member as AirFlowDividedByCoolingLoad
            // further down. Both specs therefore yield "HVAC_Airflow_Divided_By_Cooling_Load".
            _oldRevitUnitType.Add(SpecTypeId.AreaDividedByCoolingLoad, UnitType.UT_HVAC_Airflow_Divided_By_Cooling_Load);
            _oldRevitUnitType.Add(SpecTypeId.CoolingLoad, UnitType.UT_HVAC_Cooling_Load);
            _oldRevitUnitType.Add(SpecTypeId.CoolingLoadDividedByArea, UnitType.UT_HVAC_Cooling_Load_Divided_By_Area);
            _oldRevitUnitType.Add(SpecTypeId.CoolingLoadDividedByVolume, UnitType.UT_HVAC_Cooling_Load_Divided_By_Volume);
            _oldRevitUnitType.Add(SpecTypeId.HvacDensity, UnitType.UT_HVAC_Density);
            _oldRevitUnitType.Add(SpecTypeId.Factor, UnitType.UT_HVAC_Factor);
            _oldRevitUnitType.Add(SpecTypeId.DuctSize, UnitType.UT_HVAC_DuctSize);
            _oldRevitUnitType.Add(SpecTypeId.HeatingLoad, UnitType.UT_HVAC_Heating_Load);
            _oldRevitUnitType.Add(SpecTypeId.HeatingLoadDividedByArea, UnitType.UT_HVAC_Heating_Load_Divided_By_Area);
            _oldRevitUnitType.Add(SpecTypeId.Permeability, UnitType.UT_HVAC_Permeability);
            _oldRevitUnitType.Add(SpecTypeId.HvacRoughness, UnitType.UT_HVAC_Roughness);
            _oldRevitUnitType.Add(SpecTypeId.HvacSlope, UnitType.UT_HVAC_Slope);
            _oldRevitUnitType.Add(SpecTypeId.SpecificHeat, UnitType.UT_HVAC_SpecificHeat);
            _oldRevitUnitType.Add(SpecTypeId.ElectricalPotential, UnitType.UT_Electrical_Potential);
            _oldRevitUnitType.Add(SpecTypeId.LuminousIntensity, UnitType.UT_Electrical_Luminous_Intensity);
            _oldRevitUnitType.Add(SpecTypeId.LuminousFlux, UnitType.UT_Electrical_Luminous_Flux);
            _oldRevitUnitType.Add(SpecTypeId.DuctInsulationThickness, UnitType.UT_HVAC_DuctInsulationThickness);
            _oldRevitUnitType.Add(SpecTypeId.HvacPowerDensity, UnitType.UT_HVAC_Power_Density);
            _oldRevitUnitType.Add(SpecTypeId.ColorTemperature, UnitType.UT_Color_Temperature);
            _oldRevitUnitType.Add(SpecTypeId.AirFlowDividedByCoolingLoad, UnitType.UT_HVAC_Airflow_Divided_By_Cooling_Load);
            _oldRevitUnitType.Add(SpecTypeId.Angle, UnitType.UT_Angle);
            _oldRevitUnitType.Add(SpecTypeId.HeatingLoadDividedByVolume, UnitType.UT_HVAC_Heating_Load_Divided_By_Volume);
            _oldRevitUnitType.Add(SpecTypeId.ElectricalTemperatureDifference, UnitType.UT_Electrical_TemperatureDifference);
            _oldRevitUnitType.Add(SpecTypeId.Area, UnitType.UT_Area);
            _oldRevitUnitType.Add(SpecTypeId.AreaSpringCoefficient, UnitType.UT_AreaSpringCoefficient);
            _oldRevitUnitType.Add(SpecTypeId.Energy, UnitType.UT_Energy);
            _oldRevitUnitType.Add(SpecTypeId.AreaForceScale, UnitType.UT_AreaForceScale);
            _oldRevitUnitType.Add(SpecTypeId.BarDiameter, UnitType.UT_Bar_Diameter);
            _oldRevitUnitType.Add(SpecTypeId.ForceScale, UnitType.UT_ForceScale);
            _oldRevitUnitType.Add(SpecTypeId.CrackWidth, UnitType.UT_Crack_Width);
            _oldRevitUnitType.Add(SpecTypeId.HvacEnergy, UnitType.UT_HVAC_Energy);
            _oldRevitUnitType.Add(SpecTypeId.SpecificHeatOfVaporization, UnitType.UT_HVAC_SpecificHeatOfVaporization);
            _oldRevitUnitType.Add(SpecTypeId.Currency, UnitType.UT_Currency);
            _oldRevitUnitType.Add(SpecTypeId.HvacPressure, UnitType.UT_HVAC_Pressure);
            // DecimalSheetLength reports "DecSheetLength", while SheetLength further down reports
            // "SheetLength".
            _oldRevitUnitType.Add(SpecTypeId.DecimalSheetLength, UnitType.UT_DecSheetLength);
            _oldRevitUnitType.Add(SpecTypeId.Displacement, UnitType.UT_Displacement_Deflection);
            _oldRevitUnitType.Add(SpecTypeId.ApparentPower, UnitType.UT_Electrical_Apparent_Power);
            _oldRevitUnitType.Add(SpecTypeId.HeatGain, UnitType.UT_HVAC_HeatGain);
            _oldRevitUnitType.Add(SpecTypeId.CableTraySize, UnitType.UT_Electrical_CableTraySize);
            _oldRevitUnitType.Add(SpecTypeId.Current, UnitType.UT_Electrical_Current);
            _oldRevitUnitType.Add(SpecTypeId.ConduitSize, UnitType.UT_Electrical_ConduitSize);
            _oldRevitUnitType.Add(SpecTypeId.Illuminance, UnitType.UT_Electrical_Illuminance);
            _oldRevitUnitType.Add(SpecTypeId.DemandFactor, UnitType.UT_Electrical_Demand_Factor);
            _oldRevitUnitType.Add(SpecTypeId.HvacFriction, UnitType.UT_HVAC_Friction);
            _oldRevitUnitType.Add(SpecTypeId.Efficacy, UnitType.UT_Electrical_Efficacy);
            _oldRevitUnitType.Add(SpecTypeId.ElectricalFrequency, UnitType.UT_Electrical_Frequency);
            _oldRevitUnitType.Add(SpecTypeId.Luminance, UnitType.UT_Electrical_Luminance);
            // SpecTypeId.Custom is listed, so a custom spec returns "Custom" from the table
            // instead of using the UnitUtils catalog fallback.
            _oldRevitUnitType.Add(SpecTypeId.Custom, UnitType.UT_Custom);
            _oldRevitUnitType.Add(SpecTypeId.HvacTemperature, UnitType.UT_HVAC_Temperature);
            _oldRevitUnitType.Add(SpecTypeId.HvacTemperatureDifference, UnitType.UT_HVAC_TemperatureDifference);
            _oldRevitUnitType.Add(SpecTypeId.ThermalConductivity, UnitType.UT_HVAC_ThermalConductivity);
            _oldRevitUnitType.Add(SpecTypeId.PipingViscosity, UnitType.UT_Piping_Viscosity);
            _oldRevitUnitType.Add(SpecTypeId.PipingVolume, UnitType.UT_Piping_Volume);
            _oldRevitUnitType.Add(SpecTypeId.Pulsation, UnitType.UT_Pulsation);
            _oldRevitUnitType.Add(SpecTypeId.ReinforcementArea, UnitType.UT_Reinforcement_Area);
            _oldRevitUnitType.Add(SpecTypeId.ReinforcementAreaPerUnitLength, UnitType.UT_Reinforcement_Area_per_Unit_Length);
            _oldRevitUnitType.Add(SpecTypeId.ReinforcementCover, UnitType.UT_Reinforcement_Cover);
            _oldRevitUnitType.Add(SpecTypeId.ReinforcementLength, UnitType.UT_Reinforcement_Length);
            _oldRevitUnitType.Add(SpecTypeId.ReinforcementSpacing, UnitType.UT_Reinforcement_Spacing);
            _oldRevitUnitType.Add(SpecTypeId.ReinforcementVolume, UnitType.UT_Reinforcement_Volume);
            _oldRevitUnitType.Add(SpecTypeId.Rotation, UnitType.UT_Rotation);
            _oldRevitUnitType.Add(SpecTypeId.SectionArea, UnitType.UT_Section_Area);
            _oldRevitUnitType.Add(SpecTypeId.SectionDimension, UnitType.UT_Section_Dimension);
            _oldRevitUnitType.Add(SpecTypeId.SectionModulus, UnitType.UT_Section_Modulus);
            _oldRevitUnitType.Add(SpecTypeId.SectionProperty, UnitType.UT_Section_Property);
            _oldRevitUnitType.Add(SpecTypeId.PipingVelocity, UnitType.UT_Piping_Velocity);
            _oldRevitUnitType.Add(SpecTypeId.SheetLength, UnitType.UT_SheetLength);
            _oldRevitUnitType.Add(SpecTypeId.Slope, UnitType.UT_Slope);
            _oldRevitUnitType.Add(SpecTypeId.Speed, UnitType.UT_Speed);
            _oldRevitUnitType.Add(SpecTypeId.Stationing, UnitType.UT_Stationing);
            _oldRevitUnitType.Add(SpecTypeId.Stress, UnitType.UT_Stress);
            _oldRevitUnitType.Add(SpecTypeId.StructuralFrequency, UnitType.UT_Structural_Frequency);
            _oldRevitUnitType.Add(SpecTypeId.StructuralVelocity, UnitType.UT_Structural_Velocity);
            // SurfaceAreaPerUnitLength reports "Surface_Area", so the returned text drops the
            // per-length part of the key's wording.
            _oldRevitUnitType.Add(SpecTypeId.SurfaceAreaPerUnitLength, UnitType.UT_Surface_Area);
            _oldRevitUnitType.Add(SpecTypeId.ThermalExpansionCoefficient, UnitType.UT_ThermalExpansion);
            // Time reports "TimeInterval", taken from the enum member rather than from the key.
            _oldRevitUnitType.Add(SpecTypeId.Time, UnitType.UT_TimeInterval);
            _oldRevitUnitType.Add(SpecTypeId.UnitWeight, UnitType.UT_UnitWeight);
            _oldRevitUnitType.Add(SpecTypeId.Volume, UnitType.UT_Volume);
            _oldRevitUnitType.Add(SpecTypeId.WarpingConstant, UnitType.UT_Warping_Constant);
            _oldRevitUnitType.Add(SpecTypeId.Weight, UnitType.UT_Weight);
            _oldRevitUnitType.Add(SpecTypeId.WeightPerUnitLength, UnitType.UT_Weight_per_Unit_Length);
            _oldRevitUnitType.Add(SpecTypeId.SiteAngle, UnitType.UT_SiteAngle);
            _oldRevitUnitType.Add(SpecTypeId.AreaForce, UnitType.UT_AreaForce);
            _oldRevitUnitType.Add(SpecTypeId.PipingTemperatureDifference, UnitType.UT_Piping_TemperatureDifference);
            _oldRevitUnitType.Add(SpecTypeId.PipingSlope, UnitType.UT_Piping_Slope);
            _oldRevitUnitType.Add(SpecTypeId.ThermalMass, UnitType.UT_HVAC_ThermalMass);
            _oldRevitUnitType.Add(SpecTypeId.ThermalResistance, UnitType.UT_HVAC_ThermalResistance);
            _oldRevitUnitType.Add(SpecTypeId.HvacVelocity, UnitType.UT_HVAC_Velocity);
            _oldRevitUnitType.Add(SpecTypeId.HvacViscosity, UnitType.UT_HVAC_Viscosity);
            // Example: for SpecTypeId.Length, UnitTypeName returns "Length".
            _oldRevitUnitType.Add(SpecTypeId.Length, UnitType.UT_Length);
            _oldRevitUnitType.Add(SpecTypeId.LinearForce, UnitType.UT_LinearForce);
            _oldRevitUnitType.Add(SpecTypeId.RotationalLineSpringCoefficient, UnitType.UT_RotationalLineSpringCoefficient);
            _oldRevitUnitType.Add(SpecTypeId.LineSpringCoefficient, UnitType.UT_LineSpringCoefficient);
            _oldRevitUnitType.Add(SpecTypeId.LinearForceScale, UnitType.UT_LinearForceScale);
            _oldRevitUnitType.Add(SpecTypeId.LinearMoment, UnitType.UT_LinearMoment);
            _oldRevitUnitType.Add(SpecTypeId.LinearMomentScale, UnitType.UT_LinearMomentScale);
            _oldRevitUnitType.Add(SpecTypeId.Mass, UnitType.UT_Mass);
            _oldRevitUnitType.Add(SpecTypeId.MassPerUnitLength, UnitType.UT_Mass_per_Unit_Length);
            _oldRevitUnitType.Add(SpecTypeId.MassDensity, UnitType.UT_MassDensity);
            _oldRevitUnitType.Add(SpecTypeId.PipingTemperature, UnitType.UT_Piping_Temperature);
            _oldRevitUnitType.Add(SpecTypeId.MassPerUnitArea, UnitType.UT_MassPerUnitArea);
            _oldRevitUnitType.Add(SpecTypeId.MomentOfInertia, UnitType.UT_Moment_of_Inertia);
            _oldRevitUnitType.Add(SpecTypeId.MomentScale, UnitType.UT_MomentScale);
            _oldRevitUnitType.Add(SpecTypeId.Number, UnitType.UT_Number);
            _oldRevitUnitType.Add(SpecTypeId.Period, UnitType.UT_Period);
            _oldRevitUnitType.Add(SpecTypeId.PipeDimension, UnitType.UT_Pipe_Dimension);
            _oldRevitUnitType.Add(SpecTypeId.PipeInsulationThickness, UnitType.UT_PipeInsulationThickness);
            // PipingMass reports "PipeMass", and Flow reports "Piping_Flow" a few lines below, so
            // the name follows the enum even where the key's wording differs.
            _oldRevitUnitType.Add(SpecTypeId.PipingMass, UnitType.UT_PipeMass);
            _oldRevitUnitType.Add(SpecTypeId.PipeMassPerUnitLength, UnitType.UT_PipeMassPerUnitLength);
            _oldRevitUnitType.Add(SpecTypeId.PipeSize, UnitType.UT_PipeSize);
            _oldRevitUnitType.Add(SpecTypeId.PipingDensity, UnitType.UT_Piping_Density);
            _oldRevitUnitType.Add(SpecTypeId.Flow, UnitType.UT_Piping_Flow);
            _oldRevitUnitType.Add(SpecTypeId.PipingFriction, UnitType.UT_Piping_Friction);
            _oldRevitUnitType.Add(SpecTypeId.PipingPressure, UnitType.UT_Piping_Pressure);
            _oldRevitUnitType.Add(SpecTypeId.PipingRoughness, UnitType.UT_Piping_Roughness);
            _oldRevitUnitType.Add(SpecTypeId.Moment, UnitType.UT_Moment);
            // Last entry. A spec missing from this table is handled by UnitTypeName through
            // UnitUtils.GetTypeCatalogStringForSpec rather than by an exception.
            _oldRevitUnitType.Add(SpecTypeId.Acceleration, UnitType.UT_Acceleration);
        }

        /// <summary>
        /// Builds both tables but leaves the spec and format fields null. The properties therefore
        /// throw on an instance made this way: a null key makes ContainsKey throw
        /// ArgumentNullException, and a null FormatOptions causes a NullReferenceException.
        /// </summary>
        public RevitUnitSetting()
        {
            // The two tables are independent, so the order of these calls does not affect any
            // lookup. Each call runs once per instance, so the tables never receive the same key
            // twice from here.
            CreateUnitTypeMap();
            CreateDisplayUnitMap();
        }

        /// <summary>
        /// This is the constructor that makes the properties usable. Chaining to this() fills both
        /// tables before the fields are set. The arguments are stored without checks, so a null
        /// here only shows up later, when a property is read.
        /// </summary>
        public RevitUnitSetting(FormatOptions formatOptions, ForgeTypeId unitType)
        : this()
        {
            // Only UnitName reads this value, through GetUnitTypeId.
            _formatOptions = formatOptions;
            // Only UnitTypeName reads this value, both as a table key and as the argument to the
            // UnitUtils fallback.
            _unitType = unitType;
        }

        /// <summary>
        /// Returns the legacy spec name without its "UT_" text when the spec is in the table, and
        /// the UnitUtils catalog string otherwise.
        /// </summary>
        public string UnitTypeName
        {
            get
            {
                // ContainsKey and the indexer look the key up twice. The result is the same as a
                // single TryGetValue, because nothing changes the table between the two calls.
                if (_oldRevitUnitType.ContainsKey(_unitType))
                {
                    // Replace removes every "UT_" in the name, not only the leading one. For the
                    // members listed this is the prefix alone, so UT_HVAC_Airflow becomes
                    // "HVAC_Airflow".
                    return _oldRevitUnitType[_unitType].ToString().Replace("UT_", string.Empty);
                }

                // This fallback runs only for specs missing from the table, so its text can follow
                // a different naming form than the enum names above.
                return UnitUtils.GetTypeCatalogStringForSpec(_unitType);
            }
        }

        /// <summary>
        /// Returns the full legacy DisplayUnitType name, prefix included, for units in the table,
        /// and the unit id's ToString text otherwise. Each read asks FormatOptions for its unit
        /// again, so the result follows the current state of the stored object.
        /// </summary>
        public string UnitName
        {
            get
            {
                // Despite the variable's name, this is a ForgeTypeId and not a DisplayUnitType. It
                // is the key matched against the UnitTypeId entries.
                var displayUnitType = _formatOptions.GetUnitTypeId();

                // Matching uses ForgeTypeId equality, so an id read from FormatOptions finds the
                // entry that was added from the UnitTypeId constant with the same identity.
                if (_oldRevitDisplayUnitType.ContainsKey(displayUnitType))
                {
                    // The prefix is kept here. For UnitTypeId.Millimeters the result is
                    // "DUT_MILLIMETERS", while UnitTypeName would strip "UT_" from its own enum
                    // names.
                    return _oldRevitDisplayUnitType[displayUnitType].ToString();
                }

                // This fallback runs only for units missing from the table. The returned text is
                // whatever ForgeTypeId.ToString produces, not an enum name.
                return displayUnitType.ToString();
            }
        }
    }
}
