/*
 * Case-insensitive string helpers using current-culture comparison; a null receiver gives false,
 * except EqualsCI, where a null receiver matches only a null value.
 */
using System;

namespace Assemble.Api.Publish
{
    public static class StringExtensions
    {
        public static bool EqualsCI(this string s, string value)
        {
            if (s == null) return value == null;
            return s.Equals(value, StringComparison.CurrentCultureIgnoreCase);
        }

        public static bool StartsWithCI(this string s, string value)
        {
            if (s == null) return false;
            return s.StartsWith(value, StringComparison.CurrentCultureIgnoreCase);
        }
        
        public static bool ContainsCI(this string s, string value)
        {
            if (s == null) return false;
            // Both sides are lowercased with the current culture before the search; value must be
            // non-null.
            return s.ToLower().Contains(value.ToLower());
        }
    }
}
