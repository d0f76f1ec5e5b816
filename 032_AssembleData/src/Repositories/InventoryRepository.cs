/*
 * Exposes the generic Dapper repository operations for Inventory through IInventoryRepository and
 * adds no members of its own.
 */
using System.Data;

using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;

using MicroOrm.Dapper.Repositories;

namespace Assemble.Data.Repositories
{
    public class InventoryRepository : DapperRepository<Inventory>, IInventoryRepository
    {
        public InventoryRepository(IDbConnection connection) : base(connection)
        {
        }
    }
}
