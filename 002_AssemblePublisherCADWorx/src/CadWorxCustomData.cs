/*
 * Reads the custom key/value records that CADWorx stores in a DBObject's extended data under the
 * custom-data application name and turns each record into an alphanumeric parameter in the "Custom
 * Data" group. GetCustomData returns null when the object carries no such data, so callers must
 * check before asking for parameters. GetParameters walks the data record by record with one
 * XDataHelper cursor, and any failure stops the walk while keeping what was already read.
 */
using System;
using System.Collections.Generic;
using Assemble.Domain.Interfaces;
using Assemble.Publisher.Common.Publishing;
using Autodesk.AutoCAD.DatabaseServices;
using NLog;

namespace Assemble.Publisher.CADWorx
{
    class CadWorxCustomData : CadWorxXDataEntityData
    {
        public const string CadWorxEntityType = "CADWorx_Custom_Data";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public CadWorxCustomData(ResultBuffer customDataXData) : base(customDataXData)
        {
        }

        public static CadWorxCustomData GetCustomData(DBObject dbObject)
        {
            var xdata = dbObject.GetXDataForApplication(CadWorxEntityType);
            if (xdata == null) return null;
            return new CadWorxCustomData(xdata);
        }

        public override IEnumerable<EditableParameter> GetParameters(IDrawingUnits units)
        {
            var props = new List<EditableParameter>();

            try
            {
                XDataHelper xdata = new XDataHelper(XData);

                // Each record is found by the cursor moves below: an ASCII string marker, the key
                // two entries on, a 16-bit type code one entry on, the value one entry on, and
                // then a tail whose length depends on the type code.
                while (xdata.MoveToNext(DxfCode.ExtendedDataAsciiString))
                {
                    if (xdata.Next(2))
                    {
                        string newKey = xdata.Current as string;

                        if (xdata.Next(1))
                        {
                            // A type-code entry that is not an Int16 throws here, which ends the
                            // walk through the catch below.
                            Int16 typeCode = (Int16)xdata.Current;

                            if (xdata.Next(1))
                            {
                                string value = xdata.Current as string;

                                props.Add(new EditableParameter(newKey, value, ParameterType.AlphaNumeric, "", "Custom Data"));
                            }
                            // Skipping the tail keeps the cursor aligned with the next record:
                            // type code 2 skips four entries and any other code skips seven, so a
                            // record with code 5 ends seven entries after its value.
                            if (typeCode == 2)
                            {
                                xdata.Next(4);
                            }
                            else
                            {
                                xdata.Next(7);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Parameters parsed before the failure are still returned.
                Logger.Warn(string.Format("Failed to read custom props from\n{0}", XData), ex);
            }

            return props;
        }
    }
}
