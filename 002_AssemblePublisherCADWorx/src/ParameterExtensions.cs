/*
 * Formats a point with its unit; for example, (1, 2, 3) with "mm" gives "(1, 2, 3) mm".
 */
using Autodesk.AutoCAD.Geometry;

namespace Assemble.Publisher.CADWorx
{
    public static class ParameterExtensions
    {
        public static string ToParameterValue(this Point3d point, string units)
        {
            return $"({point.X}, {point.Y}, {point.Z}) {units}";
        }
    }
}
