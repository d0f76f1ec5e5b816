using System.Text.RegularExpressions;

namespace Assemble.Domain.Utility
{
    public static class StringExtensions
    {
        /// <summary>
        /// "CubicFoot" gives "Cubic Foot", "BlockReference" gives "Block Reference".
        /// </summary>
        public static string SplitUpperCaseToString(this string source) =>
            source == null ? null : Regex.Replace(source, "(?<=[a-z0-9])(?=[A-Z])", " ");
    }
}
