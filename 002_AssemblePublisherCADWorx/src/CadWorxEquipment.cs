/*
 * Wraps a DBObject that carries CADWorx equipment extended data and publishes that data as
 * Equipment-category parameters. The internal parameterless instance acts as a factory: GetEntity
 * returns null when the data is missing and otherwise builds a full entity. The constructor reads
 * the program code from the second data entry and uses it to choose the type name. The same code
 * decides which parameters GetEntityParameters yields as it scans the data from index 3 onward.
 */
using System;
using System.Collections.Generic;
using Assemble.Publisher.Common.Publishing;
using Assemble.Domain.Interfaces;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Assemble.Publisher.CADWorx
{
    public class CadWorxEquipment : CadWorxXDataEntity, ICadWorxEntityFactory
    {
        public const string CadWorxEntityType = "CADWORX_EQUIPMENT";

        internal CadWorxEquipment() { }

        public CadWorxEquipment(DBObject dbObject, ResultBuffer equipXData) : base(dbObject, equipXData)
        {
            // The cast throws if entry 1 is not a 32-bit integer.
            ProgramCode = (Int32)XData[1].Value;
            CategoryName = "Equipment";
            TypeName = "Equipment";

            if (IsPlatform)
            {
                TypeName = "Platform";
            }
            else if (IsBodyFlange)
            {
                TypeName = "Body Flange";
            }

            // A nozzle code overrides the name only when it is a defined EquipCode member;
            // otherwise the name set above stays.
            if (IsNozzle && Enum.IsDefined(typeof(EquipCode), ProgramCode))
            {
                TypeName = ((EquipCode)ProgramCode).ToString().SplitByCaseOrNumber();
            }

            XDataHelper xdata = new XDataHelper(XData);
            // The first ASCII string anywhere in the data becomes the name; when there is none,
            // the name stays null.
            if (xdata.MoveToNext(DxfCode.ExtendedDataAsciiString))
            {
                EquipmentName = (string)xdata.Current;
            }
        }

        public ICadWorxEntity GetEntity(DBObject dbObject)
        {
            var xdata = dbObject.GetXDataForApplication(CadWorxEntityType);
            if (xdata == null) return null;
            return new CadWorxEquipment(dbObject, xdata);
        }

        public Int32 ProgramCode { get; }
        public string EquipmentName { get; }
        protected override IEnumerable<EditableParameter> GetEntityParameters(IDrawingUnits units)
        {
            // Starting at index 3 skips the leading entries, including the program code at index
            // 1.
            XDataHelper xdata = new XDataHelper(XData) { Index = 3 };
            if (IsNozzle && xdata.MoveToNext(DxfCode.ExtendedDataReal))
            {
                yield return new EditableParameter("Diameter", xdata.GetValue(), ParameterType.Numeric, units.Distance, null);
            }

            if (xdata.MoveToNext(DxfCode.ExtendedDataAsciiString))
            {
                // The two reads take successive entries, so the name comes before the description;
                // nozzles then read rating and end prep from the next two entries.
                string equipmentName = (string)xdata.GetValue();
                object description = xdata.GetValue();

                yield return new EditableParameter("Equipment Name", equipmentName, ParameterType.AlphaNumeric, "", null);

                if (IsNozzle)
                {
                    yield return new EditableParameter("Name", description, ParameterType.AlphaNumeric, "", null);
                    yield return new EditableParameter("Rating", xdata.GetValue(), ParameterType.AlphaNumeric, "", null);
                    yield return new EditableParameter("End Prep", xdata.GetValue(), ParameterType.AlphaNumeric, "", null);
                }
                else if (IsPlatform || IsBodyFlange)
                {
                    yield return new EditableParameter("Name", description, ParameterType.AlphaNumeric, "", null);
                }
                else
                {
                    yield return new EditableParameter("Name", equipmentName, ParameterType.AlphaNumeric, "", null);
                    yield return new EditableParameter("Description", description, ParameterType.AlphaNumeric, "", null);
                }
            }

            if (xdata.MoveToNext(DxfCode.ExtendedDataXCoordinate))
            {
                Point3d start = (Point3d)xdata.GetValue();
                Point3d end = (Point3d)xdata.GetValue();

                // Start and end are published only when they differ.
                if (!start.Equals(end))
                {
                    yield return new EditableParameter("Start", start.ToString(), ParameterType.AlphaNumeric, "", null);
                    yield return new EditableParameter("End", end.ToString(), ParameterType.AlphaNumeric, "", null);
                }

                if (IsNozzle)
                {
                    // The direction runs from start to end; when the two coincide, the angles come
                    // from a zero vector, which gives 0 for layout and -π/2 for lateral.
                    Vector3d nozzleDir = end - start;
                    yield return new EditableParameter("Layout Angle", LayoutAngle(nozzleDir), ParameterType.Numeric, "Radians", null);
                    yield return new EditableParameter("Lateral Angle", LateralAngle(nozzleDir), ParameterType.Numeric, "Radians", null);
                }
            }
        }

        public bool IsNozzle => ProgramCode == (int)EquipCode.Nozzle || ProgramCode == (int)EquipCode.PumpNozzle;
        public bool IsPlatform => ProgramCode == (int)EquipCode.Platform;
        public bool IsBodyFlange => ProgramCode == (int)EquipCode.BodyFlange;

        /// <summary>
        /// Gives the angle of the direction in the XY plane, measured from +X, in the range -π to
        /// π; for example, (0, 1, 5) gives π/2.
        /// </summary>
        private static double LayoutAngle(Vector3d nozzleDir)
        {
            return Math.Atan2(nozzleDir.Y, nozzleDir.X);
        }

        /// <summary>
        /// Gives the elevation of the direction above the XY plane; for example, (1, 0, 1) gives
        /// atan2(1, 1) = π/4. A vertical vector has zero horizontal length and returns ±π/2 by the
        /// sign of Z, and a Z of 0 there falls to -π/2.
        /// </summary>
        private static double LateralAngle(Vector3d nozzleDir)
        {
            var horizontalDir = new Vector2d(nozzleDir.X, nozzleDir.Y);
            if (horizontalDir.Length == 0)
            {
                return nozzleDir.Z > 0 ? Math.PI / 2 : -Math.PI / 2;
            } 
            return Math.Atan2(nozzleDir.Z, horizontalDir.Length);
        }
    }
}
