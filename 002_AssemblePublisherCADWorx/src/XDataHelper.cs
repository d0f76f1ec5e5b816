/*
 * Forward cursor over an XData array. Callers position it by DXF group code with MoveToFirst or
 * MoveToNext, then read values with Current, or with GetValue, which also advances the cursor.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.CADWorx
{
    public class XDataHelper
    {

        public XDataHelper(TypedValue[] xData)
        {
            XData = xData;
            Index = 0;
        }

        public TypedValue[] XData { get; }

        public int Index { get; set; }

        /// <summary>
        /// Throws once Index is at or past the end, so check the bool results of the move methods
        /// first.
        /// </summary>
        public object Current => XData[Index].Value;

        public object GetValue()
        {
            var current = Current;
            Next();
            return current;
        }

        public bool Next(int count = 1)
        {
            Index += count;
            return Index < XData.Length;
        }

        public bool MoveToNext(DxfCode fieldType)
        {
            // Stops on the matching entry without passing it, so a second call returns the same
            // position unless the cursor was advanced in between.
            while (Index < XData.Length && XData[Index].TypeCode != (short) fieldType)
            {
                Index++;
            }
            return Index < XData.Length;
        }

        public bool MoveToFirst(DxfCode fieldType)
        {
            Index = 0;
            return MoveToNext(fieldType);
        }
    }
}
