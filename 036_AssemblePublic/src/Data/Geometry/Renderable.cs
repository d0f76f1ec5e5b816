/*
 * Abstract base for renderable geometry; GeometryWriter handles only its Mesh subtype.
 */
namespace Assemble.Public.Data.Geometry
{
    public abstract class Renderable
    {
        protected Renderable()
        {
        }
    }
}
