/*
 * Builds the quad facet list for a rows × columns grid of points stored row by row, in the
 * count-then-indexes form that AcadGeometry.AddShell reads.
 */
using Autodesk.AutoCAD.Geometry;

namespace Assemble.Publisher.AutoCAD
{
    public class AcadMesh
    {
        public AcadMesh(int rows, int columns)
        {
            Rows = rows;
            Columns = columns;
            Faces = GetFaces(rows, columns);
        }

        public int Rows { get; }

        public int Columns { get; }

        public IntegerCollection Faces { get; }

        public static IntegerCollection GetFaces(int rows, int columns)
        {
            var result = new IntegerCollection();

            // Each cell joins node (r,c) to its right and lower neighbours, so fewer than two rows
            // or columns gives an empty list. For a 2×2 grid the list is 4,0,1,3,2.
            for(var r = 0; r < rows - 1; r++)   // 0..n-2
            {
                for(var c = 0; c < columns - 1; c++)
                {
                    result.Add(4); // Number of vertices to follow in the facet list.

                    var current = (r * columns) + c;
                    result.Add(current);
                    result.Add(current + 1);
                    var nextRow = current + columns;
                    result.Add(nextRow + 1);
                    result.Add(nextRow);
                }
            }

            return result;
        }
    }
}
