/*
 * Recognizes objects carrying CADWorx steel ladder extended data, labels them Structural/Ladder
 * and publishes one parameter read from a fixed entry. GetEntity on the internal parameterless
 * instance returns null when the data is absent.
 */
using System.Collections.Generic;
using Assemble.Domain.Interfaces;
using Assemble.Publisher.Common.Publishing;
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.CADWorx
{
    public class CadWorxLadder : CadWorxXDataEntity, ICadWorxEntityFactory
    {
        internal CadWorxLadder() { }

        public CadWorxLadder(DBObject dbObject, ResultBuffer steelXData) : base(dbObject, steelXData)
        {
            CategoryName = "Structural";
            TypeName = "Ladder";
        }

        public ICadWorxEntity GetEntity(DBObject dbObject)
        {
            var xdata = dbObject.GetXDataForApplication("CADWORX_STEEL_LADDER");
            if (xdata == null) return null;
            return new CadWorxLadder(dbObject, xdata);
        }

        protected override IEnumerable<EditableParameter> GetEntityParameters(IDrawingUnits units)
        {
            // Rung spacing comes from entry 19 of the data and is reported in the drawing's
            // distance unit.
            yield return XDataParam(19, "Rung Spacing", ParameterType.Numeric, units.Distance);
        }
    }
}
