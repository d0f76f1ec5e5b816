/*
 * Dapper repository for Assemble.Domain.Entities.Type, written fully qualified; adds no members.
 */
using MicroOrm.Dapper.Repositories;

namespace Assemble.Data.Interfaces;

public interface ITypeRepository : IDapperRepository<Assemble.Domain.Entities.Type>
{
}
