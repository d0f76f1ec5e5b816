using System.Data.SqlClient;
using System.Globalization;
using System.Security.Principal;
using Assemble.Common.Extensions;
using Assemble.Common.Security;
using Assemble.Domain.Entities;
using Assemble.Domain.Interfaces;

namespace FenleNo
{
    /// <summary>
    /// Helpers this part calls as extension methods. Parameter names carry "_custom" for custom
    /// parameters and "_{type}" for their type, e.g. "Fire Rating_custom_string".
    /// </summary>
    internal static class Extensions
    {
        /// <summary>
        /// "float" gives "_double", "int"/"integer" "_integer", "bool"/"boolean" "_boolean", anything else "_string".
        /// </summary>
        public static string CreateParameterKey(this string name, string dataType)
        {
            var type = dataType?.ToLowerInvariant() switch
            {
                "float" or "double" => ParameterType.Double,
                "int" or "integer" => ParameterType.Integer,
                "bool" or "boolean" => ParameterType.Boolean,
                _ => ParameterType.String
            };
            return name.AppendTypeSuffix(type);
        }

        /// <summary>
        /// The datasource all versions share, or Unknown when they differ or there are none.
        /// </summary>
        public static Datasource CommonDatasource(this IEnumerable<ModelVersion> versions)
        {
            var sources = versions.Select(v => v.ModelDatasource).Distinct().ToList();
            return sources.Count == 1 ? sources[0] : Datasource.Unknown;
        }

        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }

        public static int IndexOf(this IEnumerable<string> source, string value, StringComparison comparison)
        {
            var index = 0;
            foreach (var item in source)
            {
                if (string.Equals(item, value, comparison))
                    return index;
                index++;
            }
            return -1;
        }

        public static bool TryGetValue<TKey, TValue>(this ILookup<TKey, TValue> lookup, TKey key, out IEnumerable<TValue> values)
        {
            values = lookup.Contains(key) ? lookup[key] : null;
            return values != null;
        }

        public static IEnumerable<string> ReadLines(this Stream stream)
        {
            using var reader = new StreamReader(stream);
            string line;
            while ((line = reader.ReadLine()) != null)
                yield return line;
        }

        public static string GetNullableString(this SqlDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

        /// <summary>
        /// Number of decimal places of the value as written, e.g. 2.125 gives 3.
        /// </summary>
        public static int GetPrecision(this double value)
        {
            var text = value.ToString("R", CultureInfo.InvariantCulture);
            var point = text.IndexOf('.');
            return point < 0 ? 0 : text.Length - point - 1;
        }

        /// <summary>
        /// The value as a decimal, with differences below 0.0001 read as no difference.
        /// </summary>
        public static decimal? AdjustForTolerance(this Property property)
        {
            if (property?.Value == null)
                return null;
            decimal value = Convert.ToDecimal(property.Value, CultureInfo.InvariantCulture);
            return Math.Abs(value) < 0.0001m ? 0m : value;
        }

        /// <summary>
        /// True when the repository marked the value as mixed: "&lt;MultipleValues&gt;" for text,
        /// int.MinValue for numbers.
        /// </summary>
        public static bool HasMultipleValues(this Property property, PropertyMetadata metadata)
        {
            object value = property?.Value;
            return value is string text ? text == "<MultipleValues>" : value is int or long or double && Convert.ToDouble(value) == int.MinValue;
        }

        public static int GetUserId(this IPrincipal principal)
        {
            int.TryParse(principal.GetClaim(AssembleClaimTypes.User.Id), out var userId);
            return userId;
        }

        public static ClientOrganization GetClientOrganization(this IPrincipal principal)
        {
            int.TryParse(principal.GetClaim(AssembleClaimTypes.Organization.Id), out var organizationId);
            return new ClientOrganization
            {
                OrganizationId = organizationId,
                ClientId = principal.GetClaim(AssembleClaimTypes.Organization.ClientId),
                Name = principal.GetClaim(AssembleClaimTypes.Organization.Name)
            };
        }
    }
}
