/*
 * Reads CADWorx insulation extended data by fixed entry positions and yields ten parameters.
 * GetInsulation returns null when the object has no such data. Lengths are reported in inches when
 * the unit flag at entry 2 is the string "0" and in millimeters for any other value. Volume takes
 * the same unit with "Cubic" prefixed, e.g. "Cubic Inch".
 */
using System.Collections.Generic;
using Assemble.Domain.Interfaces;
using Assemble.Publisher.Common.Publishing;
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.CADWorx
{
    class CadWorxInsulationData : CadWorxXDataEntityData
    {
        public const string CadWorxEntityType = "CPD_INSULATION";

        public CadWorxInsulationData(ResultBuffer insulationXData) : base(insulationXData)
        {
        }

        public static CadWorxInsulationData GetInsulation(DBObject dbObject)
        {
            var xdata = dbObject.GetXDataForApplication(CadWorxEntityType);
            if (xdata == null) return null;
            return new CadWorxInsulationData(xdata);
        }

        public override IEnumerable<EditableParameter> GetParameters(IDrawingUnits units)
        {
            // The cast throws during enumeration if entry 2 is not a string.
            string unitFlag = (string)XData[2].Value;
            string insulationUnits = unitFlag == "0" ? "Inch" : "Millimeter";

            // Output order differs from entry order: length sits at entry 12 but is yielded
            // second.
            yield return XDataParam(3, "Insulation Thickness", ParameterType.Numeric, insulationUnits);
            yield return XDataParam(12, "Insulation Length", ParameterType.Numeric, insulationUnits);
            yield return XDataParam(4, "Insulation Density", ParameterType.Numeric, "");
            yield return XDataParam(5, "Insulation Volume", ParameterType.Numeric, $"Cubic {insulationUnits}");
            yield return XDataParam(6, "Insulation Weight", ParameterType.Numeric, "");
            yield return XDataParam(7, "Insulation Mastic", ParameterType.AlphaNumeric, "");
            yield return XDataParam(8, "Insulation Heat Trace", ParameterType.AlphaNumeric, "");
            yield return XDataParam(9, "Insulation Material", ParameterType.AlphaNumeric, "");
            yield return XDataParam(10, "Insulation Jacketing", ParameterType.AlphaNumeric, "");
            yield return XDataParam(11, "Insulation User Value", ParameterType.AlphaNumeric, "");
        }
    }
}
