/*
 * Provides Dapper-based data access for EnumerationMap entities through the base repository, over
 * the supplied database connection.
 */
using System.Data;
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using MicroOrm.Dapper.Repositories;

namespace Assemble.Data.Repositories;

public class EnumerationMapRepository : DapperRepository<EnumerationMap>, IEnumerationMapRepository
{
    public EnumerationMapRepository(IDbConnection connection)
        : base(connection) { }
}
