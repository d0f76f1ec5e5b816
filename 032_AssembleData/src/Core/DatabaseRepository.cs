/*
 * Base for repositories that hold one IDbConnection, given at construction, for subclasses to run
 * their queries through.
 */
using System.Data;

namespace Assemble.Data.Core
{
    public abstract class DatabaseRepository
    {
        protected IDbConnection Connection { get; }
        protected DatabaseRepository(IDbConnection connection)
        {
            Connection = connection;
        }
    }
}
