/*
 * Reads a drawing's linear unit from the AEC drawing setup object and turns it into unit names for
 * distance, area and volume. The constructor first finds the setup object's id by reflection,
 * looking the type up by name at run time so this code names no AEC type directly. It then opens
 * that object read-only through the caller's transaction and reads LinearUnit dynamically. That
 * text goes through ToAssembleUnits, and area and volume are built by prefixing the distance name.
 * Each missing piece along this path ends in an exception rather than leaving the units unset.
 */
using Assemble.Domain.Utility;
using Assemble.Publisher.Common.Publishing;
using NLog;
using System;
using System.Reflection;
using AE = Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    /// <summary>
    /// Values are fixed at construction. The caller must pass a transaction that is still open,
    /// because the setup object is fetched through it and only the resulting strings are kept.
    /// </summary>
    public class AcadSettingsDrawingUnits : IDrawingUnits
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public AcadSettingsDrawingUnits(AE.Database database, AE.Transaction transaction)
        {
            // The helper throws by itself when the AEC type, its GetInstance method or an ObjectId
            // result cannot be found. A valid but null id falls through to the check below.
            var drawingSettingsObjectId = GetDrawingSettingsObjectId(database);

            // A null id is reported as drawing units not being set, and the user is asked to set
            // them; no object is opened in that case.
            if (drawingSettingsObjectId.IsNull)
            {
                throw new Exception("Drawing units must be set to publish to Assemble. Please set the drawing units, and try again.");
            }

            // dynamic defers member lookup to run time, so LinearUnit is resolved on whatever
            // object the transaction returns. If that object has no such member, the read below
            // fails with a runtime binder error rather than a compile error.
            dynamic drawingSettings = transaction.GetObject(drawingSettingsObjectId, AE.OpenMode.ForRead);

            // Guards the case where the id resolves but no object comes back, before any dynamic
            // member is touched.
            if (drawingSettings == null)
            {
                throw new Exception("Failed to read drawing units, could not find drawing settings object");
            }

            // LinearUnit's text is matched against the AecBuiltInUnit names. For example, Yards
            // maps to Yard, so Distance is Yard, Area is Square Yard and Volume is Cubic Yard.
            Distance = ToAssembleUnits(drawingSettings.LinearUnit.ToString());
            // Area and Volume are derived by prefix only, not read from any area or volume
            // setting, so they always follow the linear unit.
            Area = "Square " + Distance;
            Volume = "Cubic " + Distance;

            // Repeats the Distance conversion by reading LinearUnit again, so both properties hold
            // the same string; GeometryScaleFactorToFeet is computed from this one.
            GeometryUnits = ToAssembleUnits(drawingSettings.LinearUnit.ToString());
        }

        /// <summary>
        /// Calls the static GetInstance of the AEC drawing setup type through reflection, passing
        /// the database and false, and returns the result only if it is an ObjectId.
        /// </summary>
        private AE.ObjectId GetDrawingSettingsObjectId(AE.Database database)
        {
            // Type.GetType with an assembly-qualified name returns null rather than throwing when
            // the type cannot be found, which is why the null check follows.
            var drawingSettingsType = Type.GetType("Autodesk.Aec.ApplicationServices.DrawingSetupVariables, AecBaseMgd");

            if (drawingSettingsType == null)
            {
                throw new Exception("Failed to read drawing units, could not find drawing settings type");
            }

            // Only a public static method named GetInstance is looked up; if none exists,
            // GetMethod returns null.
            var drawingSettingsInfo = drawingSettingsType.GetMethod("GetInstance", BindingFlags.Public | BindingFlags.Static);

            if (drawingSettingsInfo == null)
            {
                throw new Exception("Failed to read drawing units, could not find drawing settings method");
            }

            // The target is null because the method is static. The argument array must match the
            // method's parameters in count and type, or Invoke throws.
            var result = drawingSettingsInfo.Invoke(null, new object[] { database, false });

            // The type pattern also rejects a null result, so a method returning nothing reaches
            // the exception below instead of failing in the cast.
            if (result is AE.ObjectId)
            {
                return (AE.ObjectId)result;
            }

            throw new Exception("Failed to read drawing units, could not find drawing settings object ID");
        }

        /// <summary>
        /// The members serve only as names. ToAssembleUnits compares against nameof results, so the
        /// numbers are never read here, and members that share a value, such as AngularMinute with
        /// DegreeMinuteSecond, do not affect matching.
        /// </summary>
        private enum AecBuiltInUnit
        {
            Dimensionless = 0,
            Kilogram = 1,
            Meter = 2,
            Second = 3,
            Kelvin = 4,
            Ampere = 5,
            Mole = 6,
            Candela = 7,
            Radian = 8,
            Steradian = 9,
            Newton = 10,
            Lumen = 11,
            Joule = 12,
            Pascals = 13,
            Watt = 14,
            Volt = 15,
            Lux = 16,
            Angstrom = 17,
            AstronomicalUnit = 18,
            Gigameter = 19,
            Kilometer = 20,
            Hectometer = 21,
            Dekameter = 22,
            Decimeter = 23,
            Centimeter = 24,
            Millimeter = 25,
            Micron = 26,
            Millimicron = 27,
            LightYear = 28,
            Parsec = 29,
            Foot = 30,
            Inch = 31,
            Caliber = 32,
            Yards = 33,
            Fathoms = 34,
            Cable = 35,
            Bolt = 36,
            Chain = 37,
            ChainEngineers = 38,
            Link = 39,
            Cubit = 40,
            Furlong = 41,
            Hand = 42,
            MileNautical = 43,
            Mile = 44,
            LeagueNautical = 45,
            LeagueStatute = 46,
            Mil = 47,
            Pace = 48,
            Palm = 49,
            Rod = 50,
            Rope = 51,
            Skein = 52,
            Span = 53,
            SurveyFoot = 54,
            SquareMeters = 55,
            SquareFoot = 56,
            Acre = 57,
            Are = 58,
            Barn = 59,
            Centare = 60,
            Hectare = 61,
            SquareAngstrom = 62,
            SquareAstronomicalUnit = 63,
            SquareBolt = 64,
            SquareCable = 65,
            SquareCaliber = 66,
            SquareCentimeter = 67,
            SquareCubit = 68,
            SquareDecimeter = 69,
            SquareFathom = 70,
            SquareFurlong = 71,
            SquareGigameter = 72,
            SquareHand = 73,
            SquareInch = 74,
            SquareKilometer = 75,
            SquareLeagueNautical = 76,
            SquareLeagueStatute = 77,
            SquareLightYear = 78,
            SquareLink = 79,
            SquareMicron = 80,
            SquareMillimeter = 81,
            SquareMileNautical = 82,
            SquareMileStatute = 83,
            SquareMillimicron = 84,
            SquarePace = 85,
            SquarePalm = 86,
            SquareParsec = 87,
            SquarePerch = 88,
            SquareRope = 89,
            SquareSkein = 90,
            SquareSpan = 91,
            SquareSurveyFoot = 92,
            SquareYard = 93,
            SquareChain = 94,
            Township = 95,
            CubicMeter = 96,
            Liter = 97,
            Barrel = 98,
            BoardFoot = 99,
            Bushel = 100,
            Centiliter = 101,
            Cord = 102,
            CubicCentimeter = 103,
            Decistere = 104,
            Dekaliter = 105,
            Dekastere = 106,
            Dram = 107,
            DryPint = 108,
            DryQuart = 109,
            Firkin = 110,
            DryGallon = 111,
            Gill = 112,
            Hogshead = 113,
            Kiloliter = 114,
            Minim = 115,
            FluidOunce = 116,
            Peck = 117,
            FluidPint = 118,
            FluidQuart = 119,
            RegisterTon = 120,
            Tun = 121,
            CubicAngstrom = 122,
            CubicAstronomicalUnit = 123,
            CubicBolt = 124,
            CubicCable = 125,
            CubicCaliber = 126,
            CubicChain = 127,
            CubicCubit = 128,
            CubicFathom = 129,
            CubicFoot = 130,
            CubicFurlong = 131,
            CubicGigameter = 132,
            CubicHand = 133,
            CubicHectometer = 134,
            CubicInch = 135,
            CubicLeagueNautical = 136,
            CubicLeagueStatute = 137,
            CubicLightYear = 138,
            CubicLink = 139,
            CubicMil = 140,
            CubicMileNautical = 141,
            CubicMileStatute = 142,
            CubicMillimeter = 143,
            CubicMillimicron = 144,
            CubicPace = 145,
            CubicPalm = 146,
            CubicParsec = 147,
            CubicPerch = 148,
            CubicRope = 149,
            CubicSkein = 150,
            CubicSpan = 151,
            CubicSurveyFoot = 152,
            CubicYard = 153,
            Dalton = 154,
            Grain = 155,
            Gram = 156,
            Hundredweight = 157,
            LongTon = 158,
            Ounce = 159,
            OunceTroy = 160,
            Pennyweight = 161,
            Pound = 162,
            Slug = 163,
            Stone = 164,
            Ton = 165,
            Tonne = 166,
            Minute = 167,
            Hour = 168,
            Day = 169,
            Week = 170,
            Fortnight = 171,
            SiderealYear = 172,
            TropicalYear = 173,
            Decade = 174,
            Century = 175,
            Millenium = 176,
            CubicDecimeter = 177,
            SquareMil = 178,
            DecimalDegree = 179,
            DegreeMinuteSecond = 180,
            AngularMinute = 180,
            Gradient = 181,
            SurveyorUnit = 182,
            AngularSecond = 182,
            KilogramPerCubicMeter = 183,
            PoundPerCubicFoot = 184,
            PoundPerCubicInch = 185,
            Kiloampere = 186,
            Milliampere = 187,
            Kilovolt = 188,
            Millivolt = 189,
            Kilowatt = 190,
            InternationalBritishThermalUnit = 191,
            InternationalCalorie = 192,
            InternationalKilocalorie = 193,
            KilowattHour = 194,
            USThermalUnit = 195,
            NewtonMeter = 196,
            DecanewtonMeter = 197,
            KilonewtonMeter = 198,
            MeganewtonMeter = 199,
            FootKilopound = 200,
            KilogramForceMeter = 201,
            KilogramForceFoot = 202,
            TonForceFoot = 203,
            TonneForceMeter = 204,
            FootPoundForce = 205,
            Decanewton = 206,
            Kilonewton = 207,
            Meganewton = 208,
            Kilopound = 209,
            KilogramForce = 210,
            Hertz = 211,
            CyclePerSecond = 212,
            PascalPerMeter = 213,
            InchesOfWaterPer100Feet = 214,
            FootCandle = 215,
            FootLambert = 216,
            CandelaPerSquareMeter = 217,
            NewtonPerMeter = 218,
            DecanewtonPerMeter = 219,
            KilonewtonPerMeter = 220,
            MeganewtonPerMeter = 221,
            KilopoundPerFoot = 222,
            KilogramForcePerMeter = 223,
            TonneForcePerMeter = 224,
            PoundForcePerFoot = 225,
            KilogramPerMeter = 226,
            PoundPerFoot = 227,
            VoltAmpere = 228,
            KilovoltAmpere = 229,
            HorsePower = 230,
            KilogramForceMeterPerSecond = 231,
            FootPoundForcePerSecond = 232,
            InternationalCaloriePerSecond = 233,
            InternationalKilocaloriePerSecond = 234,
            InternationalBritishThermalUnitPerSecond = 235,
            InternationalBritishThermalUnitPerHour = 236,
            WattPerSquareMeter = 237,
            WattPerSquareFoot = 238,
            InchOfWater = 239,
            Kilopascal = 240,
            Megapascal = 241,
            PoundPerSquareInch = 242,
            PoundPerSquareFoot = 243,
            MillimeterOfMercury = 244,
            InchOfMercury = 245,
            StandardAtmosphere = 246,
            NewtonPerSquareMillimeter = 247,
            NewtonPerSquareMeter = 248,
            DecanewtonPerSquareMillimeter = 249,
            DecanewtonPerSquareMeter = 250,
            KilonewtonPerSquareMeter = 251,
            MeganewtonPerSquareMeter = 252,
            KilopoundPerSquareinch = 253,
            KilopoundPerSquareFoot = 254,
            KilogramForcePerSquareMillimeter = 255,
            KilogramForcePerSquareCentimeter = 256,
            KilogramForcePerSquareMeter = 257,
            TonneForcePerSquareCentimeter = 258,
            TonneForcePerSquareMeter = 259,
            TonForcePerSquareFoot = 260,
            Bar = 261,
            Fahrenheit = 262,
            Celsius = 263,
            Rankine = 264,
            MeterPerSecond = 265,
            FootPerMinute = 266,
            CentimeterPerMinute = 267,
            CubicMeterPerSecond = 268,
            CubicMeterPerHour = 269,
            CubicFootPerMinute = 270,
            LiterPerSecond = 271,
            USGallonPerMinute = 272,
            USGallonPerHour = 273,
            Millisecond = 274,
            PoundForce = 275,
            InternationalMillionBritishThermalUnitPerHour = 276,
            InternationalThousandBritishThermalUnitPerHour = 277,
            CandelaPerSquareFoot = 278,
            RevolutionPerMinute = 279,
            InchesOfMercuryPer100feet = 280,
            MillimetersOfMercuryPer100feet = 281,
            KilowattPerSquareMeter = 282,
            KilowattPerSquareFoot = 283,
            MeterPerMinute = 284,
            FootPerSecond = 285,
            CubicFootPerSecond = 286,
            LiterPerMinute = 287,
            USGallonPerSecond = 288,
            SurveyFootPerSecond = 289,
            CubicSurveyFootPerSecond = 290,
            ImpGallon = 291,
            FootPerSecondSquared = 292,
            MeterPerSecondSquared = 293,
            SurveyFootPerSecondSquared = 294,
            AngularMilNato = 295,
            AngularMilSweden = 296,
            AngularMilUssr = 297,
            AcreFootPerDay = 298,
            AcreFootPerHour = 299,
            AcreFootPerMinute = 300,
            AcreInchPerHour = 301,
            AcreInchPerMinute = 302,
            CubicFootPerDay = 303,
            CubicFootPerHour = 304,
            CubicInchPerMinute = 305,
            CubicMeterPerDay = 306,
            CubicMeterPerMinute = 307,
            CubicYardPerMinute = 308,
            ImpGallonPerDay = 309,
            ImpGallonPerHour = 310,
            ImpGallonPerMinute = 311,
            ImpGallonPerSecond = 312,
            ImpMillionGallonPerDay = 313,
            LiterPerDay = 314,
            LiterPerHour = 315,
            MillionLiterPerDay = 316,
            UsGallonPerDay = 317,
            UsMillionGallonPerDay = 318,
            MileNauticalInt = 319,
            FootPerHour = 320,
            InchPerHour = 321,
            InchPerMinute = 322,
            InchPerSecond = 323,
            KilometerPerHour = 324,
            KilometerPerMinute = 325,
            KilometerPerSecond = 326,
            Knot = 327,
            KnotUK = 328,
            MeterPerHour = 329,
            MilePerHour = 330,
            MilePerMinute = 331,
            MilePerSecond = 332,
            Gallon = 333,
            SurveyInch = 334,
            SurveyYard = 335,
            SurveyRod = 336,
            MileStatute = 337,
            SquareSurveyYard = 338,
            SurveyAcre = 339,
            SquareMile = 340,
            CubicSurveyYard = 341,
            CubicMile = 342,
            SurveyMilePerHour = 343,
            CubicKilometer = 344,
            GramPerCubicCentimeter = 345
        }

        /// <summary>
        /// Converted linear unit name, e.g. Yard.
        /// </summary>
        public string Distance { get; }

        public string Area { get; }

        public string Volume { get; }

        /// <summary>
        /// Holds the same string as Distance; it is the unit the geometry scale factor is based on.
        /// </summary>
        public string GeometryUnits { get; }

        /// <summary>
        /// Recomputed on each read by passing GeometryUnits to AcadDrawingUnits, so the result
        /// depends on how that method treats the name produced here.
        /// </summary>
        public double GeometryScaleFactorToFeet => AcadDrawingUnits.GetScaleFactorToFeet(GeometryUnits);

        /// <summary>
        /// Maps an AEC unit name to the wording used for publishing. A few names get fixed
        /// replacements, and every other name goes to SplitUpperCaseToString. Matching is by exact,
        /// case-sensitive string.
        /// </summary>
        public static string ToAssembleUnits(string aecBuiltInUnit)
        {
            // Each case label is a compile-time string equal to an enum member's name, so renaming
            // a member changes which input matches.
            switch (aecBuiltInUnit)
            {
                // Drops the trailing Unit, so AstronomicalUnit becomes Astronomical; the square
                // and cubic variants below do the same.
                case nameof(AecBuiltInUnit.AstronomicalUnit):
                    {
                        return "Astronomical";
                    }

                // Makes the plural enum name singular, so the derived Area and Volume read Square
                // Yard and Cubic Yard.
                case nameof(AecBuiltInUnit.Yards):
                    {
                        return "Yard";
                    }

                case nameof(AecBuiltInUnit.SquareAstronomicalUnit):
                    {
                        return "Square Astronomical";
                    }

                // Hectare is rewritten as its equivalent square unit, since one hectare is a
                // square hectometer.
                case nameof(AecBuiltInUnit.Hectare):
                    {
                        return "Square Hectometer";
                    }

                // Another plural made singular.
                case nameof(AecBuiltInUnit.SquareMeters):
                    {
                        return "Square Meter";
                    }

                case nameof(AecBuiltInUnit.CubicAstronomicalUnit):
                    {
                        return "Cubic Astronomical";
                    }

                // Every other name, such as Foot, Meter or Millimeter, is passed to
                // SplitUpperCaseToString. No case rejects its input, so unexpected text is not
                // reported here.
                default:
                    {
                        return aecBuiltInUnit.SplitUpperCaseToString();
                    }
            }
        }
    }
}
