/*
 * Recognizes objects carrying CADWorx steel handrail extended data and labels them
 * Structural/Handrail. The internal parameterless instance serves GetEntity, which returns null
 * when the data is absent.
 */
using System.Collections.Generic;
using Assemble.Publisher.Common.Publishing;
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.CADWorx
{
    public class CadWorxHandrail : CadWorxXDataEntity, ICadWorxEntityFactory
    {
        internal CadWorxHandrail() { }

        public CadWorxHandrail(DBObject dbObject, ResultBuffer handrailXData) : base(dbObject, handrailXData)
        {
            CategoryName = "Structural";
            TypeName = "Handrail";
        }

        public ICadWorxEntity GetEntity(DBObject dbObject)
        {
            var xdata = dbObject.GetXDataForApplication("CADWORX_STEEL_HAND_RAIL");
            if (xdata == null) return null;
            return new CadWorxHandrail(dbObject, xdata);
        }

        protected override IEnumerable<EditableParameter> GetEntityParameters(IDrawingUnits units)
        {
            // Yields an empty sequence, so handrails add no parameters of their own.
            yield break;
        }
    }
}
