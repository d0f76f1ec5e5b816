/*
 * Pairs a primary and a secondary version id for a variance comparison.
 */
namespace Assemble.Public.Data.Variance
{
    public class VersionPair
    {
        public int PrimaryVersionId { get; set; }

        public int SecondaryVersionId { get; set; }

    }
}
