/*
 * A Dapper-based repository for Activity entities; all data access comes from the base class.
 */
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using MicroOrm.Dapper.Repositories;
using System.Data;

namespace Assemble.Data.Repositories
{
    public class ActivityRepository : DapperRepository<Activity>, IActivityRepository
    {
        public ActivityRepository(IDbConnection connection) : base(connection)
        {
        }
    }
}
