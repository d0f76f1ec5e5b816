/*
 * Base for repositories that hold one injected IDbConnection and expose it to subclasses; it
 * neither opens nor disposes that connection.
 */
using System.Data;
using Assemble.Domain.Interfaces;

namespace Assemble.Common.Data.Core
{
    public class DbConnectionRepository
    {
        protected IDbConnection _connection;

        protected IDbConnection Connection => _connection;

        public DbConnectionRepository(IDbConnection connection)
        {
            _connection = connection;
        }

    }
}
