/*
 * Picks among several type creators for an AutoCAD object. The first factory in constructor order
 * whose CanCreate accepts the object and category handles both Create and GetTypeId. Because the
 * builder is an ITypeCreator itself, one builder can be nested inside another. A failure inside
 * the chosen factory is logged with the object's description and the factory's type name, then
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assemble.Dto.Contracts.Interfaces;
using Autodesk.AutoCAD.DatabaseServices;
using NLog;

namespace Assemble.Publisher.AutoCAD.Wrappers.TypeCreation
{
    public class TypeBuilder : ITypeCreator
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly List<ITypeCreator> _factories = new List<ITypeCreator>();

        public TypeBuilder(params ITypeCreator[] factories)
        {
            _factories.AddRange(factories);
        }

        /// <summary>
        /// Each call rescans the factories, so a caller that checks CanCreate before calling Create
        /// evaluates the factories' CanCreate twice.
        /// </summary>
        public bool CanCreate(DBObject dbObject, ICategory category)
        {
            return GetFactory(dbObject, category) != null;
        }

        public IObject Create(DBObject dbObject, ICategory category, long sourceDocumentId)
        {
            var factory = GetFactory(dbObject, category);

            // When no factory matches, the method throws an ArgumentException instead of returning
            // null.
            if (factory == null)
            {
                throw new ArgumentException(string.Format("Cannot find factory for type {0}", dbObject.GetType().Name));
            }
            try
            {
                return factory.Create(dbObject, category, sourceDocumentId);
            }
            catch (Exception e)
            {
                var objDescription = dbObject.GetDbObjectDescription();
                Logger.Error(
                   "An error occured trying to create a Type for {0} using {1}.  The exception was \n{2}\n{3}",
                   objDescription, factory.GetType().Name, e.Message, e.StackTrace);
                // The bare throw passes the original exception and its stack trace to the caller.
                throw;
            }
        }

        public long GetTypeId(DBObject dbObject, ICategory category)
        {
            var factory = GetFactory(dbObject, category);

            if (factory == null)
            {
                throw new ArgumentException(string.Format("Cannot find factory for type {0}", dbObject.GetType().Name));
            }
            try
            {
                return factory.GetTypeId(dbObject, category);
            }
            catch (Exception e)
            {
                Logger.Error(
                    "An error occured trying to find the TypeId for {0} using {1}.  The exception was \n{2}\n{3}",
                    dbObject.GetDbObjectDescription(), factory.GetType().Name, e.Message, e.StackTrace);
                throw;
            }
        }


        /// <summary>
        /// Earlier factories take precedence over later ones that would also accept the object, so
        /// more specific creators must be listed first.
        /// </summary>
        private ITypeCreator GetFactory(DBObject dbObject, ICategory category)
        {
            return _factories.FirstOrDefault(f => f.CanCreate(dbObject, category));
        }
    }
}
