/*
 * Builds and strips parameter-name suffixes. Appending the custom suffix and then the type suffix
 * gives names like "Fire Rating_custom_string", and removing them in reverse order restores "Fire
 * Rating".
 */
namespace Assemble.Domain.Interfaces
{
    /// <summary>
    /// Parameter names carry "_custom" for custom parameters and "_{type}" for their type,
    /// e.g. "Fire Rating_custom_string".
    /// </summary>
    public static class ParameterNameExtensions
    {
        private const string CustomSuffix = "_custom";

        public static string AppendTypeSuffix(this string name, ParameterType type) => name + "_" + type.ToString().ToLowerInvariant();

        public static string RemoveTypeSuffix(this string name, ParameterType type)
        {
            // Matches only at the end and ignores case, so "Mark_STRING" also loses the suffix for
            // a type whose name lowers to "string".
            var suffix = "_" + type.ToString().ToLowerInvariant();
            return name != null && name.EndsWith(suffix, System.StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - suffix.Length) : name;
        }

        public static string AppendCustomSuffix(this string name, bool isCustom) => isCustom ? name + CustomSuffix : name;

        /// <summary>
        /// Replace removes every "_custom" anywhere in the name, not only a trailing one.
        /// </summary>
        public static string RemoveCustomSuffix(this string name, bool isCustom) => isCustom && name != null ? name.Replace(CustomSuffix, string.Empty) : name;
    }
}
