/*
 * Groups a primary and a secondary model version and derives from them whether both are present,
 * whether either one is merged, and which id provider to use.
 */
using Assemble.Domain.Interfaces;

namespace Assemble.Domain.Entities
{
    public class ModelVersionPair
    {
        public ModelVersionPair()
        {
        }
        public ModelVersionPair(ModelVersion primaryModelVersion, ModelVersion secondaryModelVersion)
        {
            PrimaryModelVersion = primaryModelVersion;
            SecondaryModelVersion = secondaryModelVersion;
        }

        public ModelVersion PrimaryModelVersion { get; set; }
        public ModelVersion SecondaryModelVersion { get; set; }

        public bool NotNull => PrimaryModelVersion != null && SecondaryModelVersion != null;
        /// <summary>
        /// Checks NotNull first, so a pair with a missing side reports false instead of throwing.
        /// </summary>
        public bool HasMergedModelVersion => NotNull && (PrimaryModelVersion.IsMerged || SecondaryModelVersion.IsMerged);
        /// <summary>
        /// Uses the primary's provider if the primary is merged, otherwise the secondary's. Both
        /// sides must be non-null, and when neither is merged the secondary's default provider is
        /// returned.
        /// </summary>
        public IUniqueIdProvider UniqueIdProvider
        {
            get
            {
                if (PrimaryModelVersion.IsMerged)
                    return PrimaryModelVersion.UniqueIdProvider;
                else
                    return SecondaryModelVersion.UniqueIdProvider;
            }
        }

        /// <summary>
        /// Holds null entries when either side is unset.
        /// </summary>
        public ModelVersion[] Versions => new[] { PrimaryModelVersion, SecondaryModelVersion };
    }
}
