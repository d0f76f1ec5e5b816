/*
 * Identifies an enum by a source id and a parameter name. Value equality on both fields lets
 * entries act as keys in hash-based collections.
 */
namespace Assemble.Publisher.Revit.Wrappers
{
    internal class RevitEnumEntry
    {
        public RevitEnumEntry(int sourceId, string parameterName)
        {
            SourceId = sourceId;
            ParameterName = parameterName;
        }

        public int SourceId { get; set; }

        public string ParameterName { get; set; }

        public override bool Equals(object obj)
        {
            var entry = obj as RevitEnumEntry;

            return entry != null && SourceId.Equals(entry.SourceId) && string.Equals(ParameterName, entry.ParameterName);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // XORs the id with the name's hash; a null name contributes 0, so a null-named
                // entry hashes to its SourceId.
                return SourceId ^ (ParameterName == null ? 0 : ParameterName.GetHashCode());
            }
        }
    }
}
