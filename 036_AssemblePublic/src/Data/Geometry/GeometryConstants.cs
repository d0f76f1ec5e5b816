/*
 * Holds a shared double tolerance of 1e-9, named for vertices.
 */
namespace Assemble.Public.Data.Geometry
{
	public class GeometryConstants
	{
		public const double VERTEX_EPSILON = 1e-9;
	}
}
