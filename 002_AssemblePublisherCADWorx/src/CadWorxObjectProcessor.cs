/*
 * Sorts each drawing object given to ProcessAcadObject into one of two lists. The factories are
 * tried in array order and the first non-null entity goes to the CADWorx list; an object no
 * factory recognises goes to the plain AutoCAD list. Both lists grow across calls and are read
 * through CadWorxEntities and PlainAutoCadObjects.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using NLog;

namespace Assemble.Publisher.CADWorx
{
    /// <summary>
    /// Sorts drawing objects into CADWorx entities (the first factory that recognises the object's extended data wins)
    /// and plain AutoCAD objects.
    /// </summary>
    public class CadWorxObjectProcessor
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The order matters: an object that several factories would accept is claimed by the
        /// earliest one.
        /// </summary>
        private static readonly ICadWorxEntityFactory[] Factories =
        {
            new CadWorxEquipment(), new CadWorxHvac(), new CadWorxHandrail(), new CadWorxLadder()
        };

        private readonly List<ICadWorxEntity> _cadWorxEntities = new List<ICadWorxEntity>();
        private readonly List<DBObject> _plainAutoCadObjects = new List<DBObject>();

        public CadWorxObjectProcessor(Transaction transaction)
        {
            _transaction = transaction;
        }

        private readonly Transaction _transaction;

        public string ModelName { get; set; }

        public IEnumerable<ICadWorxEntity> CadWorxEntities => _cadWorxEntities;

        public IEnumerable<DBObject> PlainAutoCadObjects => _plainAutoCadObjects;

        public void ProcessAcadObject(DBObject dbObject)
        {
            // Select is lazy, so the factories after the first match are never asked about the
            // object.
            var entity = Factories.Select(factory => factory.GetEntity(dbObject)).FirstOrDefault(e => e != null);
            if (entity == null)
            {
                _plainAutoCadObjects.Add(dbObject);
                return;
            }

            // ModelName is null unless it was set before processing, which leaves the trace line
            // with an empty prefix.
            Logger.Trace($"{ModelName}: CADWorx {entity.CategoryName}/{entity.TypeName} {dbObject.Handle}");
            _cadWorxEntities.Add(entity);
        }
    }
}
