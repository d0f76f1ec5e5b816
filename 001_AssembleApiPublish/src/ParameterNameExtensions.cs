using Assemble.Public.Publish;

namespace Assemble.Api.Publish
{
    /// <summary>
    /// Parameter key and unit texts as the server reads them back (the suffix format of Assemble.Domain's ParameterNameExtensions).
    /// </summary>
    internal static class ParameterNameExtensions
    {
        public static string AppendTypeSuffix(this string name, PropertyType type) => name + "_" + type.ToString().ToLowerInvariant();

        /// <summary>"Foot" for a unit; empty for none.</summary>
        public static string ToUnitString(this AssembleUnit unit) => unit == AssembleUnit.None ? string.Empty : unit.ToString();
    }
}
