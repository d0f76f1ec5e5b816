using System;

namespace Assemble.Api.Publish
{
    public static class StringExtensions
    {
        /// <summary>
        /// Whether two string are equal (case insensitive)
        /// </summary>
        /// <param name="s">The string from which this method is invoked.</param>
        /// <param name="value">The object to compare to the current instance.</param>
        /// <returns>true if the specified value is equal to the current instance; otherwise, false.</returns>
        public static bool EqualsCI(this string s, string value)
        {
            // Two nulls count as equal; a null receiver with a non-null value does not.
            if (s == null)
            {
                return value == null;
            }
            return s.Equals(value, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Whether string starts with given value (case insensitive).
        /// </summary>
        /// <param name="s">The string from which this method is invoked.</param>
        /// <param name="value">The string value to compare as whether it matches the start of the string.</param>
        /// <returns>true if value matches the beginning of string (case insensitive); otherwise, false.</returns>
        public static bool StartsWithCI(this string s, string value)
        {
            return s != null && s.StartsWith(value, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Whether a given string contains another string.
        /// </summary>
        /// <param name="s">The string being searched within.</param>
        /// <param name="value">The value whose presence is being searched for.</param>
        /// <returns>true if string contains the given value; otherwise, false.</returns>
        public static bool ContainsCI(this string s, string value)
        {
            // Lower-cases both sides with the current culture; a null value throws here, unlike a
            // null receiver, which returns false.
            return s != null && s.ToLower().Contains(value.ToLower());
        }
    }
}
