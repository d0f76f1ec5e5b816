/*
 * Generates Dapper UPDATE statements from the names in a DynamicParameters set, and fills such a
 * set from an object's properties with per-key overrides. Every column is bound as @name, so the
 * SQL text and the parameter names stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Dapper;

using Microsoft.AspNetCore.Routing;

using Assemble.Common.Extensions;

namespace Assemble.Data {
    public static class DapperExtensions {
        public static string BuildUpdateSql(this DynamicParameters parameters, string tableName, string[] whereColumns,
            string[] excludeFromSetColumns) {
            string whereClause = whereColumns.Any()
                ? "where " + whereColumns.Select(name => name + " = @" + name).StringJoin(" and ")
                : String.Empty;

            string setClause = parameters.ParameterNames.Where(name =>
                    !excludeFromSetColumns.Contains(name, StringComparer.OrdinalIgnoreCase))
                .Select(name => name + " = @" + name).StringJoin(", ");

            return $"update {tableName} set {setClause} {whereClause}";
        }

        /// <summary>
        /// The type name becomes the table name, and the single where column is kept out of the set
        /// clause; its value must be among the parameters for the where clause to bind.
        /// </summary>
        public static string BuildUpdateSql<TMainEntity>(this DynamicParameters parameters, string whereColumn = "id") {
            return BuildUpdateSql(parameters, typeof(TMainEntity).Name, new[] { whereColumn }, new[] { whereColumn });
        }

        /// <summary>
        /// Property names become parameter names. An override with the same key, matched without
        /// regard to case, supplies the value instead, and override keys that are absent from obj
        /// are ignored.
        /// </summary>
        public static void AddParametersFromObject(this DynamicParameters parameters, object obj, object overrides = null) {
            RouteValueDictionary overrideValues = overrides != null ? new RouteValueDictionary(overrides) : new RouteValueDictionary();

            foreach (KeyValuePair<string, object> property in new RouteValueDictionary(obj)) {
                if (overrideValues.ContainsKey(property.Key))
                    parameters.Add(property.Key, overrideValues[property.Key]);
                else
                    parameters.Add(property.Key, property.Value);
            }
        }
    }
}
