/*
 * Composite creator that passes each DBObject to the first listed factory whose CanCreate accepts
 * it, so constructor order sets priority. Every lookup walks the list in order. The one exception
 * is a cached runtime type: a match is cached when the chosen factory and every factory before it
 * are type-specific. A non-type-specific factory earlier in the list may accept some instances of
 * a type and reject others, so caching would wrongly skip it. Create and GetCategoryName throw
 * ArgumentException when no factory matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assemble.Publisher.Common;
using Autodesk.AutoCAD.DatabaseServices;
using NLog;

namespace Assemble.Publisher.AutoCAD.Wrappers.CategoryCreation
{
    public class CategoryBuilder : ICategoryCreator
    {
        /// <summary>
        /// Ordered list; the earliest accepting factory wins.
        /// </summary>
        readonly List<ICategoryCreator> _factories = new List<ICategoryCreator>();
        /// <summary>
        /// Maps runtime type to factory and is filled only by GetFactory. With
        /// [ClassTypeCategoryFactory(Line), GenericCategoryFactory], a Line gets cached. With
        /// GenericCategoryFactory first, nothing is ever cached, because it is not type-specific.
        /// </summary>
        readonly Dictionary<System.Type, ICategoryCreator> _fastFactoryLookup = new Dictionary<System.Type, ICategoryCreator>();
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static Dictionary<System.Type, bool> _factoryTypeLookup = new Dictionary<System.Type, bool>();

        public CategoryBuilder(params ICategoryCreator[] factories)
        {
            _factories.AddRange(factories);
        }

        public bool IsTypeSpecific
        {
            get { return false; }
        }

        public bool CanCreate(DBObject dbObject)
        {
            var type = dbObject.GetType();
            // A cached type answers at once, without calling any factory's CanCreate.
            if (_fastFactoryLookup.ContainsKey(type))
            {
                return true;
            }
            return GetFactory(dbObject) != null;
        }

        ICategoryCreator GetFactory(DBObject dbObject)
        {
            ICategoryCreator factory;
            if (_fastFactoryLookup.TryGetValue(dbObject.GetType(), out factory))
            {
                return factory;
            }
            factory = _factories.FirstOrDefault(f => f.CanCreate(dbObject));
            // Take the list [Regex ignore, ClassType(Circle)]. A Circle matched by ClassType is
            // not cached, because the regex filter before it is not type-specific.
            if (factory != null && factory.IsTypeSpecific
                && _factories.TakeWhile(f => f != factory).All(f => f.IsTypeSpecific))
            {
                _fastFactoryLookup.Add(dbObject.GetType(), factory);
            }
            return factory;
        }

        public AcadCategory Create(DBObject dbObject, BuildingWorks buildingWorks)
        {
            var factory = GetFactory(dbObject);
            if (factory == null)
            {
                throw new ArgumentException("Cannot find factory for type " + dbObject.GetType().Name);
            }
            // The failure is logged with the object description and factory name, then rethrown
            // with 'throw;' so callers see the original exception and stack.
            try
            {
                return factory.Create(dbObject, buildingWorks);
            }
            catch (Exception e)
            {
                Logger.Error("An error occured trying to create a category for {0} using {1}.  " +
                    "The exception was \n{2}\n{3}", WrapperUtilities.GetDbObjectDescription(dbObject), 
                    factory.GetType().Name, e.Message, e.StackTrace);
                throw;
            }            
        }

        public string GetCategoryName(DBObject dbObject)
        {
            var factory = GetFactory(dbObject);
            if (factory == null)
            {
                throw new ArgumentException("Cannot find factory for type " + dbObject.GetType().Name);
            }

            return factory.GetCategoryName(dbObject);
        }
    }
}
