// Stand-in for MicroOrm.Dapper.Repositories (not served): a repository running its generated T-SQL through Dapper, written from the callers.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Dapper;
using MicroOrm.Dapper.Repositories.SqlGenerator;
using MicroOrm.Dapper.Repositories.SqlGenerator.Interfaces;

namespace MicroOrm.Dapper.Repositories
{
    /// <summary>
    /// The read methods take no transaction argument, so they cannot run inside a transaction open
    /// on the connection, unlike the library, whose reads have transaction overloads.
    /// </summary>
    public interface IReadOnlyDapperRepository<TEntity> where TEntity : class
    {
        IDbConnection Connection { get; }
        ISqlGenerator<TEntity> SqlGenerator { get; }
        TEntity Find(Expression<Func<TEntity, bool>> predicate);
        Task<TEntity> FindAsync(Expression<Func<TEntity, bool>> predicate);
        IEnumerable<TEntity> FindAll();
        IEnumerable<TEntity> FindAll(Expression<Func<TEntity, bool>> predicate);
        Task<IEnumerable<TEntity>> FindAllAsync();
        Task<IEnumerable<TEntity>> FindAllAsync(Expression<Func<TEntity, bool>> predicate);
        TEntity FindById(object id);
        Task<TEntity> FindByIdAsync(object id);
    }

    public interface IDapperRepository<TEntity> : IReadOnlyDapperRepository<TEntity> where TEntity : class
    {
        bool Insert(TEntity instance);
        bool Insert(TEntity instance, IDbTransaction transaction);
        Task<bool> InsertAsync(TEntity instance);
        Task<bool> InsertAsync(TEntity instance, IDbTransaction transaction);
        bool Update(TEntity instance);
        bool Update(TEntity instance, IDbTransaction transaction);
        Task<bool> UpdateAsync(TEntity instance);
        Task<bool> UpdateAsync(TEntity instance, IDbTransaction transaction);
        bool Delete(TEntity instance, IDbTransaction transaction = null);
        Task<bool> DeleteAsync(TEntity instance, IDbTransaction transaction = null);
        bool Delete(Expression<Func<TEntity, bool>> predicate, IDbTransaction transaction = null);
        Task<bool> DeleteAsync(Expression<Func<TEntity, bool>> predicate, IDbTransaction transaction = null);
    }

    public class DapperRepository<TEntity> : IDapperRepository<TEntity> where TEntity : class
    {
        public DapperRepository(IDbConnection connection)
        {
            Connection = connection;
            // Always the T-SQL generator here; the library can also build statements for other SQL
            // dialects, which this stub cannot.
            SqlGenerator = new SqlGenerator<TEntity>();
        }

        public IDbConnection Connection { get; }
        public ISqlGenerator<TEntity> SqlGenerator { get; }

        private static DynamicParameters Params(SqlQuery query) => new DynamicParameters(query.Param);

        public virtual TEntity Find(Expression<Func<TEntity, bool>> predicate)
        {
            var q = SqlGenerator.GetSelectFirst(predicate);
            return Connection.QueryFirstOrDefault<TEntity>(q.Sql, Params(q));
        }

        public virtual Task<TEntity> FindAsync(Expression<Func<TEntity, bool>> predicate)
        {
            var q = SqlGenerator.GetSelectFirst(predicate);
            return Connection.QueryFirstOrDefaultAsync<TEntity>(q.Sql, Params(q));
        }

        public virtual IEnumerable<TEntity> FindAll() => FindAll(null);

        public virtual IEnumerable<TEntity> FindAll(Expression<Func<TEntity, bool>> predicate)
        {
            var q = SqlGenerator.GetSelectAll(predicate);
            return Connection.Query<TEntity>(q.Sql, Params(q));
        }

        public virtual Task<IEnumerable<TEntity>> FindAllAsync() => FindAllAsync(null);

        public virtual Task<IEnumerable<TEntity>> FindAllAsync(Expression<Func<TEntity, bool>> predicate)
        {
            var q = SqlGenerator.GetSelectAll(predicate);
            return Connection.QueryAsync<TEntity>(q.Sql, Params(q));
        }

        public virtual TEntity FindById(object id)
        {
            var q = SqlGenerator.GetSelectById(id);
            return Connection.QueryFirstOrDefault<TEntity>(q.Sql, Params(q));
        }

        public virtual Task<TEntity> FindByIdAsync(object id)
        {
            var q = SqlGenerator.GetSelectById(id);
            return Connection.QueryFirstOrDefaultAsync<TEntity>(q.Sql, Params(q));
        }

        public virtual bool Insert(TEntity instance) => Insert(instance, null);

        public virtual bool Insert(TEntity instance, IDbTransaction transaction)
        {
            var q = SqlGenerator.GetInsert(instance);
            if (SqlGenerator.IdentitySqlProperty == null)
                return Connection.Execute(q.Sql, Params(q), transaction) > 0;
            return SetIdentity(instance, Connection.ExecuteScalar(q.Sql, Params(q), transaction));
        }

        public virtual Task<bool> InsertAsync(TEntity instance) => InsertAsync(instance, null);

        public virtual async Task<bool> InsertAsync(TEntity instance, IDbTransaction transaction)
        {
            var q = SqlGenerator.GetInsert(instance);
            if (SqlGenerator.IdentitySqlProperty == null)
                return await Connection.ExecuteAsync(q.Sql, Params(q), transaction).ConfigureAwait(false) > 0;
            return SetIdentity(instance, await Connection.ExecuteScalarAsync(q.Sql, Params(q), transaction).ConfigureAwait(false));
        }

        private bool SetIdentity(TEntity instance, object id)
        {
            if (id == null || id is DBNull)
                return false;
            var property = SqlGenerator.IdentitySqlProperty.Property;
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            property.SetValue(instance, Convert.ChangeType(id, type));
            return true;
        }

        public virtual bool Update(TEntity instance) => Update(instance, null);

        public virtual bool Update(TEntity instance, IDbTransaction transaction)
        {
            var q = SqlGenerator.GetUpdate(instance);
            return Connection.Execute(q.Sql, Params(q), transaction) > 0;
        }

        public virtual Task<bool> UpdateAsync(TEntity instance) => UpdateAsync(instance, null);

        public virtual async Task<bool> UpdateAsync(TEntity instance, IDbTransaction transaction)
        {
            var q = SqlGenerator.GetUpdate(instance);
            return await Connection.ExecuteAsync(q.Sql, Params(q), transaction).ConfigureAwait(false) > 0;
        }

        public virtual bool Delete(TEntity instance, IDbTransaction transaction = null)
        {
            var q = SqlGenerator.GetDelete(instance);
            return Connection.Execute(q.Sql, Params(q), transaction) > 0;
        }

        public virtual async Task<bool> DeleteAsync(TEntity instance, IDbTransaction transaction = null)
        {
            var q = SqlGenerator.GetDelete(instance);
            return await Connection.ExecuteAsync(q.Sql, Params(q), transaction).ConfigureAwait(false) > 0;
        }

        public virtual bool Delete(Expression<Func<TEntity, bool>> predicate, IDbTransaction transaction = null)
        {
            var q = SqlGenerator.GetDelete(predicate);
            return Connection.Execute(q.Sql, Params(q), transaction) > 0;
        }

        public virtual async Task<bool> DeleteAsync(Expression<Func<TEntity, bool>> predicate, IDbTransaction transaction = null)
        {
            var q = SqlGenerator.GetDelete(predicate);
            return await Connection.ExecuteAsync(q.Sql, Params(q), transaction).ConfigureAwait(false) > 0;
        }
    }
}
