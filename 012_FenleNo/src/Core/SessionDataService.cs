/*
 * Provides generic NHibernate persistence for one entity type over a single injected session. Save
 * and Delete act on the session and flush at once so changes are written before returning. The
 * lookups wrap each query in its own short transaction that is committed before the result is
 * returned, while FindAllBy runs outside any explicit transaction. Subclasses reach the same
 * session through the protected Session property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Assemble.Domain.Core;
using Assemble.Domain.Entities;
using Assemble.Public.Logging;
using FenleNo.Interfaces;
using NHibernate;
using NHibernate.Linq;
using NHibernate.Util;
using Microsoft.Extensions.Logging;

namespace FenleNo.Core
{
    public class SessionDataService<T> : ISessionDataService<T> where T : class
    {
        private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();
        private readonly ISession _session;

        public SessionDataService(ISession session)
        {
            _session = session;
        }

        public virtual T Save(T item)
        {
            // Flush pushes the pending insert to the database now instead of waiting for a later
            // flush or commit.
            _session.Save(item);
            _session.Flush();
            return item;
        }

        public void Delete(T item)
        {
            _session.Delete(item);
            _session.Flush();
        }

        public virtual T Find(int id)
        {
            using (var trans = _session.BeginTransaction())
            {
                // Get returns null when no row has this id.
                var item = _session.Get<T>(id);
                trans.Commit();
                return item;
            }
        }

        public virtual T FindBy(Expression<Func<T, bool>> query)
        {
            using (var trans = _session.BeginTransaction())
            {
                // SingleOrDefault returns null when nothing matches and throws when more than one
                // row matches.
                var item = _session.QueryOver<T>()
                                .Where(query)
                                .SingleOrDefault();
                trans.Commit();
                return item;
            }
        }

        public IEnumerable<T> FindAll()
        {
            using (var trans = _session.BeginTransaction())
            {
                var items = _session.QueryOver<T>()
                        .List();
                trans.Commit();
                return items;
            }
        }

        public IEnumerable<T> FindAll(Expression<Func<T, Object>> orderBy)
        {
            using (var trans = _session.BeginTransaction())
            {
                // Results are sorted ascending by the property the expression selects.
                var items = _session.QueryOver<T>()
                        .OrderBy(orderBy).Asc
                        .List();
                trans.Commit();
                return items;
            }
        }

        public virtual IEnumerable<T> FindAllBy(Expression<Func<T, bool>> query)
        {
            return _session.QueryOver<T>()
                                .Where(query)
                                .List();
        }

        protected ISession Session => _session;
    }
}
