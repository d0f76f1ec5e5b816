/*
 * Splits identifier-style names into space-separated words.
 */
using System.Text.RegularExpressions;

namespace Assemble.Publisher.CADWorx
{
    public static class StringExtensions
    {
        /// <summary>
        /// Split points are zero-width, so no characters are dropped. They fall before a capital or
        /// digit that follows a lowercase letter, between digits and letters, and before a capital
        /// that starts a lowercase word, so ODSize gives OD Size.
        /// </summary>
        private static Regex caseAndNumberSplitter = new Regex(@"(?<!(^|[A-Z0-9]))(?=[A-Z0-9])|(?<!(^|[^A-Z]))(?=[0-9])|(?<!(^|[^0-9]))(?=[A-Za-z])|(?<!^)(?=[A-Z][a-z])", RegexOptions.Compiled);

        public static string SplitByCaseOrNumber(this string input)
        {
            return string.Join(" ", caseAndNumberSplitter.Split(input));
        }
    }
}
