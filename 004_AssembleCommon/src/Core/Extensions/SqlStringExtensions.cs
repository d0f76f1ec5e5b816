using Assemble.Common.Extensions;

namespace Assemble.Common.Core.Extensions
{
    /// <summary>
    /// For the files that import Assemble.Common.Core.Extensions instead of Assemble.Common.Extensions.
    /// </summary>
    public static class SqlStringExtensions
    {
        public static string EscapeApostropheForSql(this string value)
        {
            return StringExtensionsCore.EscapeApostropheForSql(value);
        }
    }
}
