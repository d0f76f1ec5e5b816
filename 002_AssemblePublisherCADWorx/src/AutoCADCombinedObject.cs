/*
 * Holds one AutoCAD database object as the main object, plus a list of grouped objects that the
 * constructor seeds with that main object, so the list starts non-empty.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Assemble.Publisher.CADWorx
{
    public class AutoCADCombinedObject
    {
        public DBObject MainObject { get; }
        public List<DBObject> GroupedObjects { get; } = new List<DBObject>();

        public AutoCADCombinedObject(DBObject mainDbObject)
        {
            MainObject = mainDbObject;
            GroupedObjects.Add(MainObject);
        }

    }
}
