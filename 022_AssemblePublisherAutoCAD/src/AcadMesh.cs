using Autodesk.AutoCAD.Geometry;

namespace Assemble.Publisher.AutoCAD
{
    /// <summary>
    /// Turns a rows by columns vertex grid into quad faces in shell face-list form.
    /// </summary>
    public class AcadMesh
    {
        /// <summary>
        /// Number of rows on the mesh.
        /// </summary>
        public int Rows { get; }

        /// <summary>
        /// Number of columns on the mesh.
        /// </summary>
        public int Columns { get; }

        /// <summary>
        /// Faces on the mesh to be described by vertices.
        /// </summary>
        public IntegerCollection Faces { get; }

        /// <summary>
        /// Initialize a new instance of the <see cref="AcadMesh"/> class.
        /// </summary>
        /// <param name="rows">Number of rows in the mesh.</param>
        /// <param name="columns">Number of columns in the mesh.</param>
        public AcadMesh(int rows, int columns)
        {
            Rows = rows;
            Columns = columns;
            Faces = GetFaces(rows, columns);
        }

        /// <summary>
        /// Given a number of rows and columns, create a <see cref="IntegerCollection"/>
        /// describing the faces for a <see cref="PolyFaceMesh"/> to be used in a shell.
        /// </summary>
        /// <param name="rows">Number of rows in the mesh.</param>
        /// <param name="columns">Number of columns in the mesh.</param>
        /// <returns>An <see cref="IntegerCollection"/> for faces for use with a <see cref="Shell"/>.</returns>
        public static IntegerCollection GetFaces(int rows, int columns)
        {
            var faces = new IntegerCollection();

            // There are (rows-1)*(columns-1) quads. A 1-row or 1-column grid gives no faces.
            for (int rowIndex = 0; rowIndex < rows - 1; rowIndex++)
            {
                for (int colIndex = 0; colIndex < columns - 1; colIndex++)
                {
                    faces.Add(4);

                    // Points are row-major. For columns=4 and cell (1,2), left=6 and the quad is
                    // 6,7,11,10, going around the cell.
                    var leftIndex = rowIndex * columns + colIndex;
                    faces.Add(leftIndex);
                    faces.Add(leftIndex + 1);

                    var rightIndex = leftIndex + columns;
                    faces.Add(rightIndex + 1);
                    faces.Add(rightIndex);
                }
            }

            return faces;
        }
    }
}
