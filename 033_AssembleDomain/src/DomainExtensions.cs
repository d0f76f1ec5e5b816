using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Assemble.Domain
{
    /// <summary>
    /// Small helpers used inside this part only.
    /// </summary>
    internal static class DomainExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

        public static bool HasItems<T>(this IEnumerable<T> items) => items != null && items.Any();

        public static string ToJson(this object value) => JsonConvert.SerializeObject(value);

        /// <summary>
        /// Turns typographic quotes into plain ones.
        /// </summary>
        public static string ReplaceQuotes(this string value) =>
            value.Replace('\u201C', '"').Replace('\u201D', '"').Replace('\u2018', '\'').Replace('\u2019', '\'');
    }
}
