/*
 * Gives Type entities the generic Dapper repository's data access over the supplied connection,
 * and adds no members of its own.
 */
using System.Data;
using Assemble.Data.Interfaces;
using Dapper;
using MicroOrm.Dapper.Repositories;
using MicroOrm.Dapper.Repositories.Extensions;
using Assemble.Domain.Entities;
namespace Assemble.Data.Repositories;

public class TypeRepository : DapperRepository<Assemble.Domain.Entities.Type>, ITypeRepository
{
    public TypeRepository(IDbConnection connection) : base(connection)
    {
    }
}
