/*
 * Binds the inherited DapperRepository for Category to a given connection, adding no queries of
 * its own.
 */
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using MicroOrm.Dapper.Repositories;
using System.Data;

namespace Assemble.Data.Repositories;

public class CategoryRepository : DapperRepository<Category>, ICategoryRepository
{
    public CategoryRepository(IDbConnection connection) : base(connection)
    {
    }
}
