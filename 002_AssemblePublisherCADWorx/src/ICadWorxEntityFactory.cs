/*
 * Maps an AutoCAD database object to its CADWorx entity wrapper.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.CADWorx
{
    public interface ICadWorxEntityFactory
    {
        ICadWorxEntity GetEntity(DBObject dbObject);
    }
}
