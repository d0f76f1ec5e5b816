/*
 * A CADWorx entity tied to its AutoCAD object plus any child objects that belong with it.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.CADWorx
{
    public interface ICadWorxEntity : ICadWorxEntityData
    {
        DBObject AcadObject { get; }

        IEnumerable<DBObject> Children { get; }

        IEnumerable<DBObject> AcadObjectAndChildren { get; }
    }
}
