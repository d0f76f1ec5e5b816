/*
 * Manages TakeoffGrouping rows with hand-written Dapper SQL on the connection inherited from the
 * base repository. It adds its own get, insert, save and delete methods alongside the base ones
 * and overrides the base InsertAsync. Inserts write the new identity back onto the grouping, and
 * saves and deletes report whether any row changed. Deletes refuse groupings whose AllowEditing is
 * false before touching the database.
 */
using System.Data;
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using Dapper;
using MicroOrm.Dapper.Repositories;

namespace Assemble.Data.Repositories
{
    public class TakeoffGroupingRepository : DapperRepository<TakeoffGrouping>, ITakeoffGroupingRepository
    {
        private const string GetAllGroupings = "select * from dbo.TakeoffGrouping order by Name";
        private const string GetGroupingById = "select * from dbo.TakeoffGrouping where Id = @id";

        /// <summary>
        /// The batch inserts the row and then selects scope_identity cast to int, the identity
        /// created in this scope, which QueryFirst reads as the new Id.
        /// </summary>
        private const string InsertGrouping = "insert into dbo.TakeoffGrouping (Name, Properties, AllowEditing) " +
                                              "VALUES (@Name, @Properties, @AllowEditing);  " +
                                              "select cast(scope_identity() as int)";

        private const string SaveGrouping =
            "update dbo.TakeoffGrouping set Name = @Name, Properties = @Properties, AllowEditing = @AllowEditing where Id = @Id";

        /// <summary>
        /// TakeoffView references to the grouping are cleared first so that no view is left
        /// pointing at the deleted row; the affected-row count covers both statements.
        /// </summary>
        private const string DeleteGrouping =
            "Update dbo.TakeoffView set TakeoffGroupingId = NULL where TakeoffGroupingId = @id; " +
            "Delete from dbo.TakeoffGrouping where Id = @id";

        public TakeoffGroupingRepository(IDbConnection connection) : base(connection)
        {
        }

        public IEnumerable<TakeoffGrouping> GetAll()
        {
            return Connection.Query<TakeoffGrouping>(GetAllGroupings);
        }

        public async Task<IEnumerable<TakeoffGrouping>> GetAllAsync()
        {
            return await Connection.QueryAsync<TakeoffGrouping>(GetAllGroupings);
        }

        public TakeoffGrouping GetById(int id)
        {
            // Returns null when no grouping has this id.
            return Connection.QueryFirstOrDefault<TakeoffGrouping>(GetGroupingById, new { id });
        }

        public async Task<TakeoffGrouping> GetByIdAsync(int id)
        {
            return await Connection.QueryFirstOrDefaultAsync<TakeoffGrouping>(GetGroupingById, new { id });
        }


        public TakeoffGrouping InsertDapper(TakeoffGrouping grouping)
        {
            grouping.Id = Connection.QueryFirst<int>(InsertGrouping, grouping);
            return grouping;
        }

        /// <summary>
        /// Overrides the base insert. It returns true whenever the query completes, and a failing
        /// insert surfaces as an exception instead of false.
        /// </summary>
        public override async Task<bool> InsertAsync(TakeoffGrouping grouping)
        {
            grouping.Id = await Connection.QueryFirstAsync<int>(InsertGrouping, grouping);
            return true;
        }

        public bool SaveDapper(TakeoffGrouping grouping)
        {
            var rows = Connection.Execute(SaveGrouping, grouping);
            // Zero rows means no grouping had the given Id.
            return rows > 0;
        }

        public async Task<bool> SaveAsync(TakeoffGrouping grouping)
        {
            var rows = await Connection.ExecuteAsync(SaveGrouping, grouping);
            return rows > 0;
        }

        public bool DeleteDapper(TakeoffGrouping grouping)
        {
            // This is checked before any SQL runs, so a locked grouping leaves both the views and
            // the grouping untouched.
            if (!grouping.AllowEditing)
            {
                throw new InvalidOperationException($"Cannot delete grouping, {grouping.Name}.  Editing not allowed.");
            }

            var rows = Connection.Execute(DeleteGrouping, new { id = grouping.Id });
            return rows > 0;
        }

        public async Task<bool> DeleteAsync(TakeoffGrouping grouping)
        {
            if (!grouping.AllowEditing)
            {
                throw new InvalidOperationException($"Cannot delete grouping, {grouping.Name}.  Editing not allowed.");
            }

            var rows = await Connection.ExecuteAsync(DeleteGrouping, new { id = grouping.Id });
            return rows > 0;
        }
    }
}
