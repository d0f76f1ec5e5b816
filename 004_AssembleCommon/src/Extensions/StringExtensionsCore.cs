/*
 * Collects standalone string and collection helpers called as extension methods. They cover
 * camel-case splitting and rejoining, SQL apostrophe escaping, bracketing, column ids, ASCII
 * folding, XML character scrubbing and exception formatting. The text transforms that check for
 * null or empty input return it unchanged. StringJoin, Formatter and In pass their arguments
 * straight to the framework.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Assemble.Common.Extensions
{
    public static class StringExtensionsCore
    {
        /// <summary>
        /// "BaseOffset" gives "Base Offset", "HVACZone" gives "HVAC Zone".
        /// </summary>
        public static string SplitCamelCase(this string value) =>
            value == null ? null : Regex.Replace(value, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");

        public static string StringJoin(this IEnumerable<string> values, string separator)
        {
            // A null separator joins with nothing; a null sequence throws from string.Join.
            return string.Join(separator, values);
        }

        public static string Formatter(this string format, params object[] args)
        {
            return string.Format(format, args);
        }

        public static bool In<T>(this T value, params T[] values)
        {
            // Uses default equality for T, so for strings the match is ordinal and case-sensitive.
            return values.Contains(value);
        }

        public static bool In<T>(this T value, IEnumerable<T> values)
        {
            return values.Contains(value);
        }

        public static string EscapeApostropheForSql(this string value)
        {
            // "O'Brien" gives "O''Brien"; null stays null.
            return value?.Replace("'", "''");
        }

        public static string Bracketize(this string value)
        {
            // A null value gives "[]".
            return "[" + value + "]";
        }

        public static string Parenthesize(this string value)
        {
            return "(" + value + ")";
        }

        /// <summary>
        /// Column id of a property of one kind ("string"/"numeric"); an empty name gives the suffix alone.
        /// </summary>
        public static string GetColumnId(this string name, string type)
        {
            // "Width" with "numeric" gives "Width_numeric".
            return name + "_" + type;
        }

        /// <summary>
        /// Drops diacritics and expands ligatures, e.g. "Größe" gives "Grosse".
        /// </summary>
        public static string FoldToASCII(this string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var builder = new StringBuilder(value.Length);
            // FormD splits "ö" into "o" plus a combining mark, which the next check drops. ß, æ,
            // œ, ø, ł and đ have no decomposition, so the switch maps them by hand.
            foreach (var c in value.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                    continue;
                switch (c)
                {
                    case 'ß': builder.Append("ss"); break;
                    case 'æ': builder.Append("ae"); break;
                    case 'Æ': builder.Append("AE"); break;
                    case 'œ': builder.Append("oe"); break;
                    case 'Œ': builder.Append("OE"); break;
                    case 'ø': builder.Append('o'); break;
                    case 'Ø': builder.Append('O'); break;
                    case 'ł': builder.Append('l'); break;
                    case 'Ł': builder.Append('L'); break;
                    case 'đ': builder.Append('d'); break;
                    case 'Đ': builder.Append('D'); break;
                    default: builder.Append(c); break;
                }
            }
            // FormC recomposes any combining sequences left after the non-spacing marks were
            // removed.
            return builder.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Removes the characters XML 1.0 does not allow.
        /// </summary>
        public static string ScrubForXml(this string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var builder = new StringBuilder(value.Length);
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                // A valid surrogate pair is copied whole and the index skips its low half. A lone
                // surrogate falls through and is dropped, because D800–DFFF lies outside both
                // allowed ranges below.
                if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
                {
                    builder.Append(c).Append(value[++i]);
                }
                else if (c == '\t' || c == '\n' || c == '\r' || (c >= ' ' && c <= '\uD7FF') || (c >= '\uE000' && c <= '\uFFFD'))
                {
                    builder.Append(c);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// "wall_baseOffset" gives "wall base Offset".
        /// </summary>
        public static string FormatCamelAndUnderscoreStringForReadability(this string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            // Underscores become spaces before the camel split, so "wall_baseOffset" breaks at the
            // underscore and between "e" and "O".
            var spaced = Regex.Replace(value.Replace('_', ' '), "(?<=[a-z0-9])(?=[A-Z])", " ");
            // Collapses the double spaces left by runs such as "a__b" and trims spaces from
            // leading or trailing underscores.
            return Regex.Replace(spaced, " {2,}", " ").Trim();
        }

        /// <summary>
        /// "Not Assigned" gives "NotAssigned".
        /// </summary>
        public static string UnsplitCamelCase(this string value)
        {
            // Removes only the space character; tabs and other whitespace remain.
            return value?.Replace(" ", string.Empty);
        }

        /// <summary>
        /// "AreaSqFt2" gives "Area Sq Ft 2".
        /// </summary>
        public static string SplitUpperCaseAndNumberToString(this string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            // The third alternative keeps acronyms together: "HVACZone" splits only before "Zone",
            // while "Ft2" splits before the digit.
            return Regex.Replace(value, "(?<=[a-z])(?=[A-Z0-9])|(?<=[0-9])(?=[A-Za-z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
        }

        /// <summary>
        /// Type, message and stack trace of the exception and of each inner exception.
        /// </summary>
        public static string VerboseException(this Exception exception)
        {
            var builder = new StringBuilder();
            // Walks the InnerException chain from the outermost exception inward; a null exception
            // gives an empty string.
            for (var e = exception; e != null; e = e.InnerException)
            {
                if (e != exception)
                    builder.AppendLine("---> Inner exception:");
                builder.AppendLine(e.GetType().FullName + ": " + e.Message);
                // StackTrace is null for an exception that was never thrown, and AppendLine then
                // adds only a line break.
                builder.AppendLine(e.StackTrace);
            }
            return builder.ToString();
        }
    }
}
