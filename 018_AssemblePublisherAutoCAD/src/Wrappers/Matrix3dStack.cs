/*
 * Combines a stack of AutoCAD matrices into one transform. Current starts from the identity and
 * post-multiplies every pushed matrix, oldest first. Its initial Peek makes it throw when the
 * stack is empty.
 */
using Autodesk.AutoCAD.Geometry;

namespace Assemble.Publisher.AutoCAD.Wrappers;

public class Matrix3dStack : Stack<Matrix3d>
{
    public Matrix3dStack()
    {
    }

    public Matrix3dStack(Matrix3d startingMatrix)
    {
        Push(startingMatrix);
    }

    public Matrix3d Current
    {
        get
        {
            Peek();

            var m = Matrix3d.Identity;
            foreach (var nextMatrix in this.Reverse())
            {
                m = m.PostMultiplyBy(nextMatrix);
            }

            return m;
        }
    }
}
