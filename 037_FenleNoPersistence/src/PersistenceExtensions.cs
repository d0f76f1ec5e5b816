using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Assemble.Domain.Interfaces;

namespace FenleNo.Persistence
{
    /// <summary>
    /// Property names carry "_custom" for custom parameters and "_{type}" for their parameter
    /// type, e.g. "Fire Rating_custom_string".
    /// </summary>
    internal static class PersistenceExtensions
    {
        /// <summary>
        /// Drops parenthesised parts such as " (Type)" unless their text is white-listed.
        /// </summary>
        public static string FriendlyName(this string name, IEnumerable<string> parenthesesWhiteList)
        {
            var whiteList = parenthesesWhiteList?.ToList() ?? new List<string>();
            return Regex.Replace(name, @"\s*\(([^()]*)\)", m => whiteList.Contains(m.Groups[1].Value) ? m.Value : string.Empty).Trim();
        }

        public static IEnumerable<T> Until<T>(this IEnumerable<T> source, System.Func<T, bool> stop) => source.TakeWhile(x => !stop(x));

        public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> source, int size) =>
            source.Select((x, i) => (x, i)).GroupBy(p => p.i / size, p => p.x);
    }
}
