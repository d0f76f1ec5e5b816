/*
 * Presents one unit setting through IUnitSetting using stored values. UnitTypeName removes "UT_"
 * from the unit type, so UT_HVAC_Airflow becomes "HVAC_Airflow", and UnitName is the display
 * units' enum name.
 */
using Assemble.Dto.Contracts.Interfaces;
using Autodesk.Revit.DB;

namespace Assemble.Publisher.Revit.Wrappers
{
    public class RevitUnitSetting : IUnitSetting
    {
        private readonly FormatOptions _formatOptions;
        private readonly UnitType _unitType;

        public RevitUnitSetting(FormatOptions formatOptions, UnitType unitType)
        {
            _formatOptions = formatOptions;
            _unitType = unitType;
        }

        public string UnitTypeName => _unitType.ToString().Replace("UT_", string.Empty);
        public string UnitName => _formatOptions.DisplayUnits.ToString();
    }
}
