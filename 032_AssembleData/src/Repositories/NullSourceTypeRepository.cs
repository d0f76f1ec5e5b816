/*
 * Gives NullSourceType entities the generic CRUD operations of the MicroOrm DapperRepository base
 * over the injected connection, adding nothing of its own.
 */
using MicroOrm.Dapper.Repositories;
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using System.Data;

namespace Assemble.Data.Repositories
{
    public class NullSourceTypeRepository : DapperRepository<NullSourceType>, INullSourceTypeRepository
    {
        public NullSourceTypeRepository(IDbConnection connection) : base(connection)
        {
        }
    }
}
