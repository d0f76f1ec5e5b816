// Stand-in for MicroOrm.Dapper.Repositories (not served): the T-SQL statements of an entity, written from the callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using MicroOrm.Dapper.Repositories.Extensions;
using MicroOrm.Dapper.Repositories.SqlGenerator.Interfaces;
using MicroOrm.Dapper.Repositories.SqlGenerator.SqlConditions;

namespace MicroOrm.Dapper.Repositories.SqlGenerator.Interfaces
{
    public interface ISqlGenerator<TEntity> where TEntity : class
    {
        string TableName { get; }
        SqlPropertyMetadata[] KeySqlProperties { get; }
        SqlPropertyMetadata IdentitySqlProperty { get; }
        SqlQuery GetSelectFirst(Expression<Func<TEntity, bool>> predicate);
        SqlQuery GetSelectAll(Expression<Func<TEntity, bool>> predicate);
        SqlQuery GetSelectById(object id);
        SqlQuery GetInsert(TEntity entity);
        SqlQuery GetUpdate(TEntity entity);
        SqlQuery GetDelete(TEntity entity);
        SqlQuery GetDelete(Expression<Func<TEntity, bool>> predicate);
    }
}

namespace MicroOrm.Dapper.Repositories.SqlGenerator
{
    /// <summary>A statement and its parameters, by name.</summary>
    public sealed class SqlQuery
    {
        public SqlQuery(string sql, IDictionary<string, object> param)
        {
            Sql = sql;
            Param = param;
        }

        public string Sql { get; }
        public IDictionary<string, object> Param { get; }
        public string GetSql() => Sql;
    }

    /// <summary>
    /// Only simple-typed properties are mapped here, so the library's join attributes on navigation
    /// properties have no effect in this stub.
    /// </summary>
    public class SqlGenerator<TEntity> : ISqlGenerator<TEntity> where TEntity : class
    {
        private readonly IList<SqlPropertyMetadata> _properties = typeof(TEntity).GetMappedProperties();

        public SqlGenerator()
        {
            TableName = typeof(TEntity).GetTableName();
            KeySqlProperties = _properties.Where(p => p.IsKey).ToArray();
            IdentitySqlProperty = _properties.FirstOrDefault(p => p.IsIdentity);
        }

        public string TableName { get; }
        public SqlPropertyMetadata[] KeySqlProperties { get; }
        public SqlPropertyMetadata IdentitySqlProperty { get; }

        private string Columns => string.Join(", ", _properties.Select(p =>
            p.ColumnName == "[" + p.PropertyName + "]" ? p.ColumnName : p.ColumnName + " AS [" + p.PropertyName + "]"));

        public SqlQuery GetSelectFirst(Expression<Func<TEntity, bool>> predicate) => Select("SELECT TOP 1 ", predicate);

        public SqlQuery GetSelectAll(Expression<Func<TEntity, bool>> predicate) => Select("SELECT ", predicate);

        public SqlQuery GetSelectById(object id)
        {
            var key = SingleKey();
            return new SqlQuery($"SELECT TOP 1 {Columns} FROM {TableName} WHERE {key.ColumnName} = @{key.PropertyName}",
                new Dictionary<string, object> { [key.PropertyName] = id });
        }

        public SqlQuery GetInsert(TEntity entity)
        {
            var props = _properties.Where(p => !p.IsIdentity).ToList();
            var sql = $"INSERT INTO {TableName} ({string.Join(", ", props.Select(p => p.ColumnName))}) " +
                      $"VALUES ({string.Join(", ", props.Select(p => "@" + p.PropertyName))})";
            if (IdentitySqlProperty != null)
                sql += $" SELECT SCOPE_IDENTITY() AS [{IdentitySqlProperty.PropertyName}]";
            return new SqlQuery(sql, Values(entity, props));
        }

        public SqlQuery GetUpdate(TEntity entity)
        {
            var set = _properties.Where(p => !p.IsKey && !p.IsIdentity && !p.IgnoreUpdate).ToList();
            return new SqlQuery($"UPDATE {TableName} SET {string.Join(", ", set.Select(p => p.ColumnName + " = @" + p.PropertyName))}" +
                                $" WHERE {KeyWhere()}", Values(entity, set.Concat(Keys())));
        }

        /// <summary>
        /// Always a real DELETE; the library can turn deletes into an UPDATE for entities marked
        /// for logical delete, which this stub does not map.
        /// </summary>
        public SqlQuery GetDelete(TEntity entity) =>
            new SqlQuery($"DELETE FROM {TableName} WHERE {KeyWhere()}", Values(entity, Keys()));

        public SqlQuery GetDelete(Expression<Func<TEntity, bool>> predicate)
        {
            var param = new Dictionary<string, object>();
            var where = new Condition(_properties, param).Translate(predicate);
            return new SqlQuery($"DELETE FROM {TableName} WHERE {where}", param);
        }

        private SqlQuery Select(string select, Expression<Func<TEntity, bool>> predicate)
        {
            var param = new Dictionary<string, object>();
            var sql = select + Columns + " FROM " + TableName;
            if (predicate != null)
                sql += " WHERE " + new Condition(_properties, param).Translate(predicate);
            return new SqlQuery(sql, param);
        }

        private IEnumerable<SqlPropertyMetadata> Keys() =>
            KeySqlProperties.Length > 0 ? KeySqlProperties : throw new InvalidOperationException(typeof(TEntity).Name + " has no key");

        private SqlPropertyMetadata SingleKey() => Keys().Single();

        private string KeyWhere() => string.Join(" AND ", Keys().Select(p => p.ColumnName + " = @" + p.PropertyName));

        private static IDictionary<string, object> Values(TEntity entity, IEnumerable<SqlPropertyMetadata> props) =>
            props.ToDictionary(p => p.PropertyName, p => p.Property.GetValue(entity));
    }
}
