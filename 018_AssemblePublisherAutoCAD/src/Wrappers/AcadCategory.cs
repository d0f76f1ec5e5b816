/*
 * Keeps the objects of one category and makes sure each type is created only once per type id.
 * CreateAndStoreObject first resolves the type through GetOrCreateType, then wraps the database
 * object with this category, that type and the current Configuration. Each new type is stored in
 * the id lookup and also in the object list, so Objects and GetObjectCount cover types as well as
 * instances. Set Configuration before creating objects, because each object receives the value it
 * has at that moment.
 */
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Publisher.AutoCAD.Publishing;
using Assemble.Publisher.AutoCAD.Wrappers.TypeCreation;
using Autodesk.AutoCAD.DatabaseServices;
using NLog;
using System.Collections.Generic;
using System.Linq;

namespace Assemble.Publisher.AutoCAD.Wrappers
{
    public class AcadCategory : ICategory, IConfigurable
    {
        /// <summary>
        /// Type objects keyed by the id that ITypeCreator.GetTypeId returns for this category, so
        /// repeated objects of one type share a single instance.
        /// </summary>
        private readonly Dictionary<long, IObject> _types = new Dictionary<long, IObject>();
        private readonly List<IObject> _objects = new List<IObject>();
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        public AcadCategory(string categoryName)
        {
            Name = categoryName;
            Id = WrapperUtilities.GetArtificialInt32IdFromName("CATEGORY: " + categoryName);
            Attachments = Enumerable.Empty<IAttachmentInfo>();
        }
        public PublisherConfiguration Configuration { get; set; }
        public int Id { get; }
        public string Name { get; }
        public bool IsHidden => false;
        public bool NestedInstances { get; set; }
        /// <summary>
        /// With excludeHidden false every stored entry is counted, type objects included.
        /// </summary>
        public int GetObjectCount(bool excludeHidden) => _objects.Count(obj => !excludeHidden || !obj.IsHidden);
        public IEnumerable<IObject> Objects => _objects;
        public IEnumerable<IAttachmentInfo> Attachments { get; }
        public AcadAssembleObject CreateAndStoreObject(DBObject dbObject, ITypeCreator typeFactory, long sourceDocumentId, IEnumerable<IHasParameters> parameterProviders)
        {
            var type = GetOrCreateType(dbObject, typeFactory, sourceDocumentId);
            var acadObject = new AcadAssembleObject(dbObject, sourceDocumentId, this, type, parameterProviders, Configuration);
            _objects.Add(acadObject);

            return acadObject;
        }
        public IObject GetOrCreateType(DBObject dbObject, ITypeCreator typeFactory, long sourceDocumentId)
        {
            // A factory that cannot handle this object and category makes the call throw, so
            // CreateAndStoreObject stores nothing in that case.
            if (!typeFactory.CanCreate(dbObject, this))
            {
                throw new System.ArgumentException("Cannot create type for " + dbObject.GetType().Name + " and category " + Name);
            }
            var id = typeFactory.GetTypeId(dbObject, this);
            IObject type;
            _types.TryGetValue(id, out type);

            // A missing id leaves type null, and only then is a type created; a second object with
            // the same id reuses it.
            if (type == null)
            {
                type = typeFactory.Create(dbObject, this, sourceDocumentId);
                _types[id] = type;
                // Types go into the object list too, so the count grows by one for each new type
                // as well as for each instance.
                _objects.Add(type);
            }

            return type;
        }
    }
}
