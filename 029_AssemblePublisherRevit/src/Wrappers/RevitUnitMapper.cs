/*
 * Maps a Revit parameter's spec type to the name of the unit its raw Double values are in, such as
 * 'Foot' for lengths or 'Kelvin' for temperatures. It returns an empty string where no name
 * applies.
 */
using System;
using Autodesk.Revit.DB;

namespace Assemble.Publisher.Revit.Wrappers
{
    public class RevitUnitMapper
    {

        public static string GetUnitName(Autodesk.Revit.DB.Parameter parameter)
        {
            // Only parameters stored as Double get a unit name; every other storage kind gives an
            // empty string.
            if (parameter.StorageType != StorageType.Double)
            {
             return string.Empty;
            }

            return GetUnitName(parameter.Definition.GetDataType());
        }

        public static string GetUnitName(ForgeTypeId ut)
        {
            // Handle special cases.

            if (UnitUtils.IsUnit(ut))
            {
                return string.Empty; //if it's already a unit, there's no unit to attach
            }

            // Angles, volumes and lengths below map to radians, cubic feet and feet, which are the
            // units Revit uses internally for those specs.
            if (ut == SpecTypeId.ElectricalPotential)
            {
                return "Volt";
            }

            if (ut == SpecTypeId.Angle)
            {
                return "Radians";
            }

            if (ut == SpecTypeId.ReinforcementVolume
                || ut == SpecTypeId.Volume
                || ut == SpecTypeId.PipingVolume)
            {
                return "Cubic Foot";
            }

            // Sizes, thicknesses, diameters and slopes all share the length group and report
            // 'Foot'.
            if (ut == SpecTypeId.PipeSize
                || ut == SpecTypeId.DuctSize
                || ut == SpecTypeId.DecimalSheetLength // obsolete
                || ut == SpecTypeId.ConduitSize
                || ut == SpecTypeId.CableTraySize
                || ut == SpecTypeId.ReinforcementLength
                || ut == SpecTypeId.PipeInsulationThickness
                || ut == SpecTypeId.DuctLiningThickness
                || ut == SpecTypeId.DuctInsulationThickness
                || ut == SpecTypeId.Length
                || ut == SpecTypeId.SheetLength
                || ut == SpecTypeId.PipingSlope
                || ut == SpecTypeId.HvacSlope
                || ut == SpecTypeId.WireDiameter
                || ut == SpecTypeId.Slope)
            {
                return "Foot";
            }

            if (ut == SpecTypeId.Area)
            {
                return "Square Foot";
            }

            if (ut == SpecTypeId.Wattage)
            {
                return "Watt";
            }

            if (ut == SpecTypeId.Currency)
            {
                return "US Dollar";
            }

            if (ut == SpecTypeId.UnitWeight)
            {
                return "Pound";
            }

            if (ut == SpecTypeId.PipingTemperature
                || ut == SpecTypeId.ElectricalTemperature // obsolete
                || ut == SpecTypeId.HvacTemperature)
            {
                return "Kelvin";
            }

            if (ut == SpecTypeId.Flow
                || ut == SpecTypeId.AirFlow)
            {
                return "Cubic Feet Per Second";
            }
            // Specs not listed here return an empty string, just as ids that are already units do.
            return string.Empty;
        }
    }
    
}
