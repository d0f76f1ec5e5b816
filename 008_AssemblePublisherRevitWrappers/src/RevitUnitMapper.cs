/*
 * Finds a readable unit name for a Revit parameter or unit enum, with an empty string meaning no
 * unit. The Parameter overload keeps only double-valued parameters. It looks up their
 * ParameterType in the static ParameterTypeToUnitTypeMapping dictionary, falls back to two known
 * parameter names, and passes the resulting UnitType to the UnitType overload, which holds the
 * table of internal unit names. The DisplayUnitType overload stands apart: it names a display unit
 * and falls back to the enum's own text instead of an empty string. Nothing is mutable; the
 * dictionary is a static readonly field built when the type initializes.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Assemble.Publisher.Revit.Wrappers
{
    /// <summary>
    /// Turns Revit unit types into readable unit names. Names are those of Revit internal units
    /// (feet, radians, Kelvin and so on), not the units the model displays.
    /// </summary>
    public class RevitUnitMapper
    {
        
        /// <summary>
        /// Use the internal mapping to get the UnitType - or return name overrides
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public static string GetUnitName(Parameter parameter)
        {
            // Only Double storage holds a measured quantity with a unit, so Integer, String and
            // ElementId parameters return an empty string straight away. Callers can therefore
            // read an empty result as meaning there is no unit to show.
            if (parameter.StorageType != StorageType.Double)
                return string.Empty;

            // A hit in the dictionary does not guarantee a name, because several entries map to a
            // UnitType the switch below has no case for. For example, HVACDuctSize maps to
            // UT_Length and gives "Foot", but Force maps to UT_Force and ends as an empty string.
            if (!ParameterTypeToUnitTypeMapping.TryGetValue(parameter.Definition.ParameterType, out var ut))
            {
                // This fallback only runs for a ParameterType missing from the dictionary. The
                // string switch compares names exactly and case-sensitively, so a name that
                // differs in case or spacing falls to default and returns an empty string.
                switch (parameter.Definition.Name)
                {
                    case "Insulation Thickness":
                    case "Lining Thickness":
                        // Both thickness names are treated as lengths, so they come out as "Foot"
                        // from the UnitType overload.
                        ut = UnitType.UT_Length;
                        break;
                    default:
                        return string.Empty;
                }
            }
            // Delegating keeps a single table of internal unit names, shared with direct callers
            // of the UnitType overload.
            return GetUnitName(ut);
        }

        /// <summary>
        /// Several related unit types share one internal unit name, so the result does not tell
        /// them apart. For example, duct size, pipe size, wire size and the slope types all return
        /// "Foot". A UnitType with no case here, such as UT_Number (which the dictionary gives for
        /// ParameterType.Number), returns an empty string and never the enum text.
        /// </summary>
        public static string GetUnitName(UnitType ut)
        {
            
            //Map UnitType from https://www.revitapidocs.com/2018/efaa1d36-f615-9075-5c51-a37d3b47943a.htm
            switch (ut)
            {
                case UnitType.UT_Electrical_Potential:
                    return "Volt";
                case UnitType.UT_Angle:
                    return "Radians";
                case UnitType.UT_Volume:
                case UnitType.UT_Piping_Volume:
                case UnitType.UT_Reinforcement_Volume:
                    return "Cubic Foot";
                case UnitType.UT_Area:
                    return "Square Foot";
                case UnitType.UT_Length:
                case UnitType.UT_SheetLength:
                case UnitType.UT_HVAC_DuctSize:
                case UnitType.UT_PipeSize:
                case UnitType.UT_Slope:
                case UnitType.UT_WireSize:
                case UnitType.UT_HVAC_Slope:
                case UnitType.UT_Piping_Slope:
                case UnitType.UT_DecSheetLength:
                case UnitType.UT_Electrical_CableTraySize:
                case UnitType.UT_Electrical_ConduitSize:
                case UnitType.UT_Reinforcement_Length:
                case UnitType.UT_HVAC_DuctInsulationThickness:
                case UnitType.UT_HVAC_DuctLiningThickness:
                case UnitType.UT_PipeInsulationThickness:
                    return "Foot";
                case UnitType.UT_Electrical_Wattage:
                    return "Watt";
                case UnitType.UT_Currency:
                    return "US Dollar";
                case UnitType.UT_UnitWeight:
                    return "Pound";
                // HVAC, piping and electrical temperatures all share Kelvin as their internal
                // unit.
                case UnitType.UT_HVAC_Temperature:
                case UnitType.UT_Piping_Temperature:
                case UnitType.UT_Electrical_Temperature:
                    return "Kelvin";
                // Airflow and pipe flow share volume per second as their internal unit. The
                // display overload below names per-minute and per-hour flow units separately.
                case UnitType.UT_HVAC_Airflow:
                case UnitType.UT_Piping_Flow:
                    return "Cubic Feet Per Second";
                // @formatter:off
                default:
                    // An empty string, rather than the enum text, lets the Parameter overload and
                    // other callers treat every unhandled unit type the same as having no unit.
                    return string.Empty;
                    // @formatter:on
            }
        }

        /// <summary>
        /// Names the unit a DisplayUnitType shows values in, which can be metric or imperial,
        /// unlike the internal names above. No other method in this class calls it. Its result is
        /// never empty, because unlisted members fall back to their enum text.
        /// </summary>
        public static string GetUnitName(DisplayUnitType dut)
        {
            switch (dut)
            {
                    // Combined display formats map to the name of their leading unit, so
                    // DUT_METERS_CENTIMETERS also returns "Meter".
                    case DisplayUnitType.DUT_METERS:
                    case DisplayUnitType.DUT_METERS_CENTIMETERS:
                        return "Meter";
                    case DisplayUnitType.DUT_CENTIMETERS:
                        return "Centimeter";
                    case DisplayUnitType.DUT_MILLIMETERS:
                        return "Millimeter";
                    case DisplayUnitType.DUT_DECIMAL_FEET:
                    case DisplayUnitType.DUT_FEET_FRACTIONAL_INCHES:
                    case DisplayUnitType.DUT_FRACTIONAL_FEET:
                        return "Foot";
                    case DisplayUnitType.DUT_FRACTIONAL_INCHES:
                    case DisplayUnitType.DUT_DECIMAL_INCHES:
                    case DisplayUnitType.DUT_FEET_AND_FRACTIONAL_INCHES:
                        return "Inch";
                    case DisplayUnitType.DUT_CUBIC_YARDS:
                        return "Cubic Yard";
                    case DisplayUnitType.DUT_SQUARE_FEET:
                        return "Square Foot";
                    case DisplayUnitType.DUT_SQUARE_METERS:
                            return "Square Meter";
                    case DisplayUnitType.DUT_CUBIC_FEET:
                        return "Cubic Foot";
                    case DisplayUnitType.DUT_CUBIC_METERS:
                            return "Cubic Meter";
                    case DisplayUnitType.DUT_SQUARE_INCHES:
                        return "Square Inch";
                    case DisplayUnitType.DUT_SQUARE_CENTIMETERS:
                        return "Square Cenitmeter";
                    case DisplayUnitType.DUT_SQUARE_MILLIMETERS:
                        return "Square Millimeter";
                    case DisplayUnitType.DUT_CUBIC_INCHES:
                        return "Cubic Inch";
                    case DisplayUnitType.DUT_CUBIC_CENTIMETERS:
                        return "Cubic Centimeter";
                    case DisplayUnitType.DUT_CUBIC_MILLIMETERS:
                        return "Cubic Millimeter";
                    case DisplayUnitType.DUT_LITERS:
                        return "Liter";
                    case DisplayUnitType.DUT_GALLONS_US:
                        return "Gallon";
                    case DisplayUnitType.DUT_WATTS:
                        return "Watt";
                    case DisplayUnitType.DUT_KILOWATTS:
                        return "Kilowatt";
                    case DisplayUnitType.DUT_CUBIC_FEET_PER_MINUTE:
                        return "Cubic Feet Per Minute";
                    case DisplayUnitType.DUT_LITERS_PER_SECOND:
                        return "Liters Per Second";
                    case DisplayUnitType.DUT_CUBIC_METERS_PER_SECOND:
                        return "Cubic Meters Per Second";
                    case DisplayUnitType.DUT_CUBIC_METERS_PER_HOUR:
                        return "Cubic Meters Per Hour";
                    case DisplayUnitType.DUT_GALLONS_US_PER_MINUTE:
                        return "Gallons Per Minute";
                    case DisplayUnitType.DUT_GALLONS_US_PER_HOUR:
                        return "Gallons Per Hour";
                    case DisplayUnitType.DUT_VOLTS:
                        return "Volt";
                    case DisplayUnitType.DUT_KILOVOLTS:
                        return "Kilovolt";
                    case DisplayUnitType.DUT_MILLIVOLTS:
                        return "Milivolt";
                    case DisplayUnitType.DUT_USD:
                        return "US Dollar";

                default:
                    // An unlisted member returns its enum identifier unchanged; for example,
                    // DUT_CUSTOM yields "DUT_CUSTOM". Callers therefore always get some text, but
                    // it may not be a readable unit name.
                    return dut.ToString();
            }
        }

        /// <summary>
        /// Map basic ParameterType to with UnitType
        /// mapping from https://thebuildingcoder.typepad.com/blog/2018/06/unittype-getunitsymbol-and-bounding-box-of-cad-link-instance.html#11
        /// </summary>
        private static readonly Dictionary<ParameterType, UnitType> ParameterTypeToUnitTypeMapping =
            new Dictionary<ParameterType, UnitType>
            {
                { ParameterType.Area, UnitType.UT_Area },
                { ParameterType.Angle, UnitType.UT_Angle },
                { ParameterType.AreaForce, UnitType.UT_AreaForce },
                { ParameterType.AreaForcePerLength, UnitType.UT_AreaForcePerLength },
                { ParameterType.ColorTemperature, UnitType.UT_Color_Temperature },
                { ParameterType.Currency, UnitType.UT_Currency },
                { ParameterType.ElectricalApparentPower, UnitType.UT_Electrical_Apparent_Power },
                { ParameterType.ElectricalCurrent, UnitType.UT_Electrical_Current },
                { ParameterType.ElectricalEfficacy, UnitType.UT_Electrical_Efficacy },
                { ParameterType.ElectricalFrequency, UnitType.UT_Electrical_Frequency },
                { ParameterType.ElectricalIlluminance, UnitType.UT_Electrical_Illuminance },
                { ParameterType.ElectricalLuminance, UnitType.UT_Electrical_Luminance },
                { ParameterType.ElectricalLuminousFlux, UnitType.UT_Electrical_Luminous_Flux },
                { ParameterType.ElectricalLuminousIntensity, UnitType.UT_Electrical_Luminous_Intensity },
                { ParameterType.ElectricalPotential, UnitType.UT_Electrical_Potential },
                { ParameterType.ElectricalPower, UnitType.UT_Electrical_Power },
                { ParameterType.ElectricalPowerDensity, UnitType.UT_Electrical_Power_Density },
                { ParameterType.ElectricalWattage, UnitType.UT_Electrical_Wattage },
                { ParameterType.Force, UnitType.UT_Force },
                { ParameterType.ForceLengthPerAngle, UnitType.UT_ForceLengthPerAngle },
                { ParameterType.ForcePerLength, UnitType.UT_ForcePerLength },
                { ParameterType.HVACAirflow, UnitType.UT_HVAC_Airflow },
                { ParameterType.HVACAirflowDensity, UnitType.UT_HVAC_Airflow_Density },
                { ParameterType.HVACAirflowDividedByCoolingLoad, UnitType.UT_HVAC_Airflow_Divided_By_Cooling_Load },
                { ParameterType.HVACAirflowDividedByVolume, UnitType.UT_HVAC_Airflow_Divided_By_Volume },
                { ParameterType.HVACAreaDividedByCoolingLoad, UnitType.UT_HVAC_Area_Divided_By_Cooling_Load },
                { ParameterType.HVACAreaDividedByHeatingLoad, UnitType.UT_HVAC_Area_Divided_By_Heating_Load },
                { ParameterType.HVACCoefficientOfHeatTransfer, UnitType.UT_HVAC_CoefficientOfHeatTransfer },
                { ParameterType.HVACCoolingLoad, UnitType.UT_HVAC_Cooling_Load },
                { ParameterType.HVACCoolingLoadDividedByArea, UnitType.UT_HVAC_Cooling_Load_Divided_By_Area },
                { ParameterType.HVACCoolingLoadDividedByVolume, UnitType.UT_HVAC_Cooling_Load_Divided_By_Volume },
                { ParameterType.HVACCrossSection, UnitType.UT_HVAC_CrossSection },
                { ParameterType.HVACDensity, UnitType.UT_HVAC_Density },
                { ParameterType.HVACDuctSize, UnitType.UT_Length },
                { ParameterType.HVACEnergy, UnitType.UT_HVAC_Energy },
                { ParameterType.HVACFactor, UnitType.UT_HVAC_Factor },
                { ParameterType.HVACFriction, UnitType.UT_HVAC_Friction },
                { ParameterType.HVACHeatGain, UnitType.UT_HVAC_HeatGain },
                { ParameterType.HVACHeatingLoad, UnitType.UT_HVAC_Heating_Load },
                { ParameterType.HVACHeatingLoadDividedByArea, UnitType.UT_HVAC_Heating_Load_Divided_By_Area },
                { ParameterType.HVACHeatingLoadDividedByVolume, UnitType.UT_HVAC_Heating_Load_Divided_By_Volume },
                { ParameterType.HVACPower, UnitType.UT_HVAC_Power },
                { ParameterType.HVACPowerDensity, UnitType.UT_HVAC_Power_Density },
                { ParameterType.HVACPressure, UnitType.UT_HVAC_Pressure },
                { ParameterType.HVACRoughness, UnitType.UT_HVAC_Roughness },
                { ParameterType.HVACSlope, UnitType.UT_HVAC_Slope },
                { ParameterType.HVACTemperature, UnitType.UT_HVAC_Temperature },
                { ParameterType.HVACVelocity, UnitType.UT_HVAC_Velocity },
                { ParameterType.HVACViscosity, UnitType.UT_HVAC_Viscosity },
                { ParameterType.Length, UnitType.UT_Length },
                { ParameterType.LinearForce, UnitType.UT_LinearForce},
                { ParameterType.LinearForceLengthPerAngle, UnitType.UT_LinearForceLengthPerAngle},
                { ParameterType.LinearForcePerLength, UnitType.UT_LinearForcePerLength},
                { ParameterType.LinearMoment, UnitType.UT_LinearMoment},
                { ParameterType.Moment, UnitType.UT_Moment},
                { ParameterType.Number, UnitType.UT_Number},
                { ParameterType.PipeSize, UnitType.UT_PipeSize},
                { ParameterType.PipingDensity, UnitType.UT_Piping_Density},
                { ParameterType.PipingFlow, UnitType.UT_Piping_Flow},
                { ParameterType.PipingFriction, UnitType.UT_Piping_Friction},
                { ParameterType.PipingPressure, UnitType.UT_Piping_Pressure},
                { ParameterType.PipingRoughness, UnitType.UT_Piping_Roughness},
                { ParameterType.PipingSlope, UnitType.UT_Piping_Slope},
                { ParameterType.PipingTemperature, UnitType.UT_Piping_Temperature},
                { ParameterType.PipingVelocity, UnitType.UT_Piping_Velocity},
                { ParameterType.PipingViscosity, UnitType.UT_Piping_Viscosity},
                { ParameterType.PipingVolume, UnitType.UT_Piping_Volume},
                { ParameterType.Slope, UnitType.UT_Slope},
                { ParameterType.Stress, UnitType.UT_Stress},
                { ParameterType.UnitWeight, UnitType.UT_UnitWeight},
                { ParameterType.Volume, UnitType.UT_Volume},
                { ParameterType.WireSize, UnitType.UT_WireSize},
                { ParameterType.ReinforcementVolume, UnitType.UT_Volume},
                { ParameterType.ReinforcementLength, UnitType.UT_Length},
                { ParameterType.ElectricalCableTraySize, UnitType.UT_Electrical_CableTraySize},
                { ParameterType.ElectricalConduitSize, UnitType.UT_Electrical_ConduitSize},
            };
            
    }
}
