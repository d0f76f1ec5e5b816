/*
 * Dapper repository for Category entities; adds no members of its own.
 */
using Assemble.Domain.Entities;
using MicroOrm.Dapper.Repositories;

namespace Assemble.Data.Interfaces;

public interface ICategoryRepository : IDapperRepository<Category>
{
}
