// Stand-in for MicroOrm.Dapper.Repositories (not served): how an entity maps to a table, written from the callers.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Reflection;
using MicroOrm.Dapper.Repositories.Attributes;

namespace MicroOrm.Dapper.Repositories.Extensions
{
    /// <summary>A mapped property: its column, and whether it is key, identity or left out of UPDATE.</summary>
    public sealed class SqlPropertyMetadata
    {
        public PropertyInfo Property { get; internal set; }
        public string ColumnName { get; internal set; }
        public string PropertyName => Property.Name;
        public bool IsKey { get; internal set; }
        public bool IsIdentity { get; internal set; }
        public bool IgnoreUpdate { get; internal set; }
    }

    public static class TypeExtensions
    {
        public static string Bracket(string name) =>
            name.StartsWith("[") ? name : "[" + name.Replace("]", "]]") + "]";

        public static string GetTableName(this Type type)
        {
            var table = type.GetCustomAttribute<TableAttribute>();
            if (table == null)
                return Bracket(type.Name);
            var name = Bracket(table.Name);
            return string.IsNullOrEmpty(table.Schema) ? name : Bracket(table.Schema) + "." + name;
        }

        /// <summary>Readable and writable public properties of simple types, less [NotMapped].</summary>
        public static IList<SqlPropertyMetadata> GetMappedProperties(this Type type)
        {
            var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                            && IsSimple(p.PropertyType) && p.GetCustomAttribute<NotMappedAttribute>() == null)
                .GroupBy(p => p.Name).Select(g => g.First())
                .Select(p => new SqlPropertyMetadata
                {
                    Property = p,
                    ColumnName = Bracket(p.GetCustomAttribute<ColumnAttribute>()?.Name ?? p.Name),
                    IsKey = p.GetCustomAttribute<KeyAttribute>() != null,
                    IsIdentity = p.GetCustomAttribute<IdentityAttribute>() != null,
                    IgnoreUpdate = p.GetCustomAttribute<IgnoreUpdateAttribute>() != null
                }).ToList();
            if (!props.Any(p => p.IsKey))
                foreach (var p in props.Where(p => p.PropertyName == "Id"))
                    p.IsKey = true;
            return props;
        }

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                   || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan)
                   || type == typeof(Guid) || type == typeof(byte[]);
        }
    }
}
