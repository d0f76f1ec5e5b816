/*
 * Identifies a parameter by source id and parameter name, and compares by value so that equal
 * pairs act as one key in hash-based collections.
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
            var other = obj as RevitEnumEntry;
            if (other != null)
            {
                return SourceId.Equals(other.SourceId) && string.Equals(ParameterName, other.ParameterName);
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Example: two entries of (5, "Width") are equal and hash alike; a null name adds 0 to
            // the hash, and names are compared ordinally and case-sensitively.
            return SourceId ^ (ParameterName == null ? 0 : ParameterName.GetHashCode());
        }
    }
}
