/*
 * Base for entities whose published parameters come from an AutoCAD XData buffer. The buffer is
 * copied to an array once, and subclasses build parameters either by index or through an
 * XDataHelper cursor.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Assemble.Publisher.Common.Publishing;
using Assemble.Domain.Interfaces;

namespace Assemble.Publisher.CADWorx
{
    public abstract class CadWorxXDataEntityData : ICadWorxEntityData
    {
        public TypedValue[] XData { get; }

        public abstract IEnumerable<EditableParameter> GetParameters(IDrawingUnits units);

        protected CadWorxXDataEntityData(ResultBuffer xData)
        {
            // A null buffer throws here, because AsArray is called on it.
            XData = xData.AsArray();
        }

        public string CategoryName { get; protected set; }
        public string TypeName { get; protected set; }

        protected EditableParameter XDataParam(int xDataIndex, string name, ParameterType type, string units = "")
        {
            // An index past the end of XData throws.
            return new EditableParameter(name, XData[xDataIndex].Value, type, units);
        }

        protected static EditableParameter XDataParamAndNext(XDataHelper xData, string name, ParameterType type, string units = "")
        {
            // Reads the cursor's current value and then advances it by one, so successive calls
            // walk consecutive entries.
            var param = new EditableParameter(name, xData.Current, type, units);
            xData.Next(1);
            return param;
        }
    }
}
