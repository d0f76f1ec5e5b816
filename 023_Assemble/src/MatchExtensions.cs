/*
 * Reads a named group from a regex match by expanding a "${name}" substitution, returning null
 * when the substitution comes back unchanged.
 */
using System.Text.RegularExpressions;

namespace Assemble
{
    public static class MatchExtensions
    {
        public static string GetResult(this Match match, string name)
        {
            string nameInBrackets = "${" + name + "}";
            string result = match.Result(nameInBrackets);
            return result == nameInBrackets ? null : result;
        }
    }
}
