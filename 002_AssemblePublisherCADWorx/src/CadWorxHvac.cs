/*
 * Maps a DBObject carrying CADWorx HVAC extended data to HVAC-category parameters. The constructor
 * reads the program code from entry 1 and names the type after the matching HvacCode member, or
 * "HVAC" when the code is undefined. GetEntityParameters walks the data with a single cursor
 * through a fixed sequence of real and string entries. HasDimension decides, per fitting code,
 * which dimension slots are published, and the cursor still passes every slot so the later fields
 * stay aligned. The internal parameterless instance serves only as the factory behind GetEntity.
 */
using System;
using System.Collections.Generic;
using Assemble.Domain.Interfaces;
using Assemble.Publisher.Common.Publishing;
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.CADWorx
{
    class CadWorxHvac : CadWorxXDataEntity, ICadWorxEntityFactory
    {
        internal const string CadWorxEntityType = "CADWORX_HVAC";

        /// <summary>
        /// Read once in the constructor; it selects both the type name and the dimension filter.
        /// </summary>
        private readonly Int32 _programCode;

        /// <summary>
        /// These strings are both the published parameter names and the keys HasDimension compares
        /// against, so renaming one changes both.
        /// </summary>
        private const string HeightParameter = "Height";
        private const string Height2Parameter = "Height 2";
        private const string InletSizeParameter = "Inlet Size";
        private const string OutletSizeParameter = "Outlet Size";
        private const string Outlet2SizeParameter = "Outlet 2 Size";
        private const string Outlet3SizeParameter = "Outlet 3 Size";
        private const string TangentLengthParameter = "Tangent Length";
        private const string InletToOutletCenterParameter = "Inlet to Outlet Center";
        private const string InletToOutlet2CenterParameter = "Inlet to Outlet 2 Center";
        private const string InletToOutlet3CenterParameter = "Inlet to Outlet 3 Center";
        private const string OutletToInletCenterParameter = "Outlet to Inlet Center";
        private const string Outlet2ToInletCenterParameter = "Outlet 2 to Inlet Center";
        private const string Outlet3ToInletCenterParameter = "Outlet 3 to Inlet Center";
        private const string NumberOfMitersParameter = "Number of Miters";
        private const string MiterRadiusParameter = "Miter Radius";
        private const string MiterAngleParameter = "Miter Angle";
        private const string XDistToCenterParameter = "X Distance to Center";
        private const string YDistToCenterParameter = "Y Distance to Center";

        internal CadWorxHvac() { }

        public CadWorxHvac(DBObject dbObject, ResultBuffer hvacXData) : base(dbObject, hvacXData)
        {
            _programCode = (Int32)XData[1].Value;
            CategoryName = "HVAC";

            if (Enum.IsDefined(typeof(HvacCode), _programCode))
            {
                TypeName = ((HvacCode)_programCode).ToString().SplitByCaseOrNumber();
            }
            else
            {
                TypeName = CategoryName;
            }
        }

        public ICadWorxEntity GetEntity(DBObject dbObject)
        {
            var xdata = dbObject.GetXDataForApplication(CadWorxEntityType);
            return xdata != null ? new CadWorxHvac(dbObject, xdata) : null;
        }

        /// <summary>
        /// The body runs lazily as the sequence is enumerated, so malformed data surfaces as an
        /// exception during enumeration rather than at the call.
        /// </summary>
        protected override IEnumerable<EditableParameter> GetEntityParameters(IDrawingUnits units)
        {
            XDataHelper xdata = new XDataHelper(XData);

            // The order must match the order of real entries after Weight, because each name is
            // paired with the cursor's current entry purely by position; inserting or reordering a
            // name shifts every later value.
            string[] dimensionParameters = new[]
            {
                HeightParameter,
                Height2Parameter,
                InletSizeParameter,
                OutletSizeParameter,
                Outlet2SizeParameter,
                Outlet3SizeParameter,
                InletToOutletCenterParameter,
                InletToOutlet2CenterParameter,
                InletToOutlet3CenterParameter,
                OutletToInletCenterParameter,
                Outlet2ToInletCenterParameter,
                Outlet3ToInletCenterParameter,
                XDistToCenterParameter,
                YDistToCenterParameter,
                TangentLengthParameter,
                MiterRadiusParameter,
                MiterAngleParameter
            };

            // The first real entry is taken as Weight, whatever entries precede it.
            xdata.MoveToFirst(DxfCode.ExtendedDataReal);
            yield return CadWorxXDataEntityData.XDataParamAndNext(xdata, "Weight", ParameterType.Numeric, "");

            foreach (var dimParam in dimensionParameters)
            {
                if (HasDimension(dimParam))
                {
                    // Any name containing "Angle" (here only Miter Angle) is reported in radians;
                    // every other dimension uses the drawing's distance unit.
                    string dimUnit = dimParam.Contains("Angle") ? "Radians" : units.Distance;
                    yield return new EditableParameter(dimParam, xdata.Current, ParameterType.Numeric, dimUnit, null);
                }
                // The cursor advances even for skipped dimensions. For a SquareBend, the Height 2
                // slot is passed over unpublished and Inlet Size still pairs with its own entry.
                xdata.Next(1);
            }

            // After the seventeen dimension slots, the cursor sits on the remaining real fields,
            // which are read in this order.
            yield return CadWorxXDataEntityData.XDataParamAndNext(xdata, "Thickness", ParameterType.Numeric, units.Distance);
            yield return CadWorxXDataEntityData.XDataParamAndNext(xdata, "Data File Weight", ParameterType.Numeric, "");
            yield return CadWorxXDataEntityData.XDataParamAndNext(xdata, "Actual CL Length", ParameterType.Numeric, units.Distance);
            yield return CadWorxXDataEntityData.XDataParamAndNext(xdata, "User CL Length", ParameterType.Numeric, units.Distance);
            yield return CadWorxXDataEntityData.XDataParamAndNext(xdata, "Area", ParameterType.Numeric, units.Area);

            if (HasDimension(NumberOfMitersParameter))
            {
                // Number of Miters is read from absolute index 10 through XDataParam rather than
                // from the cursor, and its group is set to "Dimensions".
                var numberOfMiters = XDataParam(10, NumberOfMitersParameter, ParameterType.Integer, "");
                numberOfMiters.SourceParameterGroup = "Dimensions";
                yield return numberOfMiters;
            }

            // Skips ahead to the next string entry after the reals; the six string fields are then
            // read in sequence.
            xdata.MoveToNext(DxfCode.ExtendedDataAsciiString);
            yield return CadWorxXDataEntityData.XDataParamAndNext(xdata, "Long Annotation", ParameterType.AlphaNumeric, "");
            yield return CadWorxXDataEntityData.XDataParamAndNext(xdata, "Part Number", ParameterType.AlphaNumeric, "");
            yield return CadWorxXDataEntityData.XDataParamAndNext(xdata, "Name", ParameterType.AlphaNumeric, "");
            yield return CadWorxXDataEntityData.XDataParamAndNext(xdata, "Data File", ParameterType.AlphaNumeric, "");
            yield return CadWorxXDataEntityData.XDataParamAndNext(xdata, "Part Name", ParameterType.AlphaNumeric, "");
            yield return CadWorxXDataEntityData.XDataParamAndNext(xdata, "Material", ParameterType.AlphaNumeric, "");
        }

        /// <summary>
        /// An undefined code publishes every dimension, so the values of unknown fittings are still
        /// reported.
        /// </summary>
        private bool HasDimension(string propertyName)
        {
            if (!Enum.IsDefined(typeof(HvacCode), _programCode)) return true;

            return HasDimension((HvacCode)_programCode, propertyName);
        }

        /// <summary>
        /// Height and Inlet Size are kept for every code, and Outlet Size for every code except the
        /// straight and mitered ones; the switch then lists each fitting's extra dimensions. For
        /// example, SquareRadius publishes Height, Inlet Size, Outlet Size, Tangent Length and both
        /// center distances, while Miter Angle returns false.
        /// </summary>
        private static bool HasDimension(HvacCode hvacCode, string propertyName)
        {
            if (propertyName == HeightParameter || propertyName == InletSizeParameter) return true;

            if (propertyName == OutletSizeParameter)
            {
                return !(
                    hvacCode == HvacCode.SquareStraight ||
                    hvacCode == HvacCode.OvalStraight ||
                    hvacCode == HvacCode.SquareMitered ||
                    hvacCode == HvacCode.OvalMitered ||
                    hvacCode == HvacCode.VerticalSquareMitered
                );
            }

            switch (hvacCode)
            {
                // Straight runs publish nothing beyond Height and Inlet Size.
                case HvacCode.SquareStraight:
                case HvacCode.OvalStraight:
                    return false;

                case HvacCode.SquareBend:
                case HvacCode.VerticalSquareBend:
                    return propertyName == InletToOutletCenterParameter ||
                           propertyName == OutletToInletCenterParameter;

                case HvacCode.SquareRadius:
                case HvacCode.VerticalSquareRadius:
                    return propertyName == TangentLengthParameter ||
                           propertyName == InletToOutletCenterParameter ||
                           propertyName == OutletToInletCenterParameter;

                case HvacCode.SquareMitered:
                case HvacCode.OvalMitered:
                case HvacCode.VerticalSquareMitered:
                    // Only mitered fittings get Number of Miters, Miter Angle and Miter Radius.
                    return propertyName == NumberOfMitersParameter ||
                           propertyName == MiterAngleParameter ||
                           propertyName == MiterRadiusParameter;

                case HvacCode.SquareEccTrans:
                    return propertyName == OutletSizeParameter ||
                           propertyName == TangentLengthParameter  ||
                           propertyName == InletToOutletCenterParameter;

                case HvacCode.SqOrOvalTrans:
                case HvacCode.SqOrSqTrans:
                case HvacCode.SquarePants:
                case HvacCode.OvalOrOvalTrans:
                    return propertyName == Height2Parameter ||
                           propertyName == TangentLengthParameter ||
                           propertyName == InletToOutletCenterParameter ||                           
                           propertyName == XDistToCenterParameter ||
                           propertyName == YDistToCenterParameter;

                case HvacCode.SquareEccOrRadius:
                    return propertyName == Outlet2SizeParameter ||
                           propertyName == TangentLengthParameter ||
                           propertyName == InletToOutletCenterParameter ||
                           propertyName == InletToOutlet2CenterParameter ||
                           propertyName == OutletToInletCenterParameter;
    
                case HvacCode.SquareTee:
                case HvacCode.SquareRadiusTee:
                    return propertyName == Outlet2SizeParameter ||
                           propertyName == TangentLengthParameter ||
                           propertyName == InletToOutletCenterParameter ||
                           propertyName == InletToOutlet2CenterParameter ||
                           propertyName == OutletToInletCenterParameter ||
                           propertyName == Outlet2ToInletCenterParameter;

                case HvacCode.SquareCross:
                case HvacCode.SquareCrossRadius:
                    return propertyName == Outlet2SizeParameter ||
                           propertyName == Outlet3SizeParameter ||
                           propertyName == InletToOutletCenterParameter ||
                           propertyName == InletToOutlet2CenterParameter ||
                           propertyName == InletToOutlet3CenterParameter ||
                           propertyName == OutletToInletCenterParameter ||
                           propertyName == Outlet2ToInletCenterParameter;

                case HvacCode.SquareFlatRadiusTee:
                    return propertyName == Outlet2SizeParameter ||
                           propertyName == InletToOutletCenterParameter ||
                           propertyName == InletToOutlet2CenterParameter ||
                           propertyName == Height2Parameter ||
                           propertyName == OutletToInletCenterParameter ||
                           propertyName == Outlet2ToInletCenterParameter;

                // User-defined profiles and generic attachments publish every slot.
                case HvacCode.Userdefinedprofile:
                    return true;

                case HvacCode.GenericAttach:
                    return true;

                case HvacCode.SquareCrossSymmetric:
                    return propertyName == Outlet2SizeParameter ||
                           propertyName == InletToOutletCenterParameter ||
                           propertyName == InletToOutlet2CenterParameter ||
                           propertyName == Height2Parameter ||
                           propertyName == OutletToInletCenterParameter ||
                           propertyName == Outlet2ToInletCenterParameter;
            }

            // Defined codes that the switch does not list get only the always-on dimensions.
            return false;
        }
    }
}
