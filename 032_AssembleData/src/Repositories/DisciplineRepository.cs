/*
 * Maps Discipline objects to the Discipline table through fixed SQL strings, with sync and async
 * versions of insert, update, delete, lookup by Id and full listing. InsertOrUpdate picks insert
 * or update from the item's Id, and Refresh reloads the stored Name and IsSelectable onto the
 * caller's instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Data.Interfaces;
using Assemble.Domain.BusinessObjects;
using Dapper;

namespace Assemble.Data.Repositories
{
    public class DisciplineRepository : IDisciplineRepository
    {
        readonly IDbConnection _connection;


        /// <summary>
        /// scope_identity() returns the Id generated by this insert; Dapper converts it to int when
        /// Insert reads the value.
        /// </summary>
        private const string _insertSqlString = @"
                insert into Discipline (Name, IsSelectable) values (@Name, @IsSelectable) 
                select scope_identity()";

        private const string _deleteSqlString = @"delete from Discipline where Id = @Id";

        private const string _updateSqlString = @"update Discipline set Name = @Name, IsSelectable = @IsSelectable where Id = @Id";

        private const string _getSqlString = @"select * from Discipline where Id = @id";

        private const string _listSqlString = @"select * from Discipline";

        public DisciplineRepository(IDbConnection connection)
        {
            _connection = connection;
        }

        public Discipline Refresh(Discipline item)
        {
            // GetById uses First, so an Id with no row throws instead of returning null.
            var refreshedItem = GetById(item.Id);
            item.Name = refreshedItem.Name;
            item.IsSelectable = refreshedItem.IsSelectable;
            // The same instance passed in is returned, now holding the stored values.
            return item;
        }

        public async Task<Discipline> RefreshAsync(Discipline item, CancellationToken cancellationToken = default)
        {
            var refreshedItem = await GetByIdAsync(item.Id, cancellationToken)
                .ConfigureAwait(false);
            item.Name = refreshedItem.Name;
            item.IsSelectable = refreshedItem.IsSelectable;
            return item;
        }

        public bool Insert(Discipline item)
        {
            // The new Id is written onto the item, so a later InsertOrUpdate with it goes to
            // Update.
            item.Id = _connection.Query<int>(_insertSqlString, item).First();
            return true;
        }

        public async Task<bool> InsertAsync(Discipline item, CancellationToken cancellationToken = default)
        {
            item.Id = (await _connection.QueryAsync<int>(_insertSqlString, item).ConfigureAwait(false)).First();
            return true;
        }

        public bool Update(Discipline item)
        {
            _connection.Execute(_updateSqlString, item);
            // Returns true whatever the number of rows affected, including zero when no row has
            // that Id.
            return true;
        }

        public async Task<bool> UpdateAsync(Discipline item, CancellationToken cancellationToken = default)
        {
            await _connection.ExecuteAsync(_updateSqlString, item).ConfigureAwait(false);
            return true;
        }

        public bool InsertOrUpdate(Discipline item)
        {
            // Id 0, the int default, marks an unsaved item: Id 0 inserts and receives a new Id,
            // while Id 7 updates row 7.
            if (item.Id != default(int))
            {
                return Update(item);
            }

            return Insert(item);
        }

        public Task<bool> InsertOrUpdateAsync(Discipline item, CancellationToken cancellationToken = default)
        {
            if (item.Id != default(int))
            {
                return UpdateAsync(item, cancellationToken);
            }

            return InsertAsync(item, cancellationToken);
        }

        public bool Delete(Discipline item)
        {
            // Only item.Id is bound by the delete SQL; the other properties play no part.
            _connection.Execute(_deleteSqlString, item);
            return true;
        }

        public async Task<bool> DeleteAsync(Discipline item, CancellationToken cancellationToken = default)
        {
            await _connection.ExecuteAsync(_deleteSqlString, item).ConfigureAwait(false);;
            return true;
        }

        public Discipline GetById<TId>(TId id)
        {
            // select * maps columns onto Discipline properties by matching names.
            return _connection.Query<Discipline>(_getSqlString, new { id }).First();
        }

        public async Task<Discipline> GetByIdAsync<TId>(TId id, CancellationToken cancellationToken = default)
        {
            return (await _connection.QueryAsync<Discipline>(_getSqlString, new { id }).ConfigureAwait(false)).First();
        }

        public IList<Discipline> List()
        {
            return _connection.Query<Discipline>(_listSqlString).ToList();
        }

        public async Task<IList<Discipline>> ListAsync(CancellationToken cancellationToken = default)
        {
            return (await _connection.QueryAsync<Discipline>(_listSqlString).ConfigureAwait(false)).ToList();
        }
    }
}
