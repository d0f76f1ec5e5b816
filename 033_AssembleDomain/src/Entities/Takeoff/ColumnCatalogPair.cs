/*
 * Pairs the column catalogs of two model versions for a comparison and, once at construction,
 * picks the metadata columns to match elements and types on. ComparisonProperties checks each
 * candidate key in both catalogs' DataMetadata and falls back when either side lacks it.
 */
using Assemble.Domain.Interfaces;

namespace Assemble.Domain.Entities.Takeoff
{
    public class ColumnCatalogPair
    {
        public string CteSuffix { get; }
        
        /// <summary>
        /// True only when both catalogs report a merged model; one merged side is not enough.
        /// </summary>
        public bool BothAreMerged => SecondaryVersionColumnCatalog.IsMergedModel && PrimaryVersionColumnCatalog.IsMergedModel;
        public int PrimaryModelVersionId => PrimaryVersionColumnCatalog.ModelVersionId;
        public int SecondaryModelVersionId => SecondaryVersionColumnCatalog.ModelVersionId;
        public IModelVersionColumnCatalog PrimaryVersionColumnCatalog { get; }
        public IModelVersionColumnCatalog SecondaryVersionColumnCatalog { get; }
        public ComparisonProperties ComparisonProperties { get; }

        public ColumnCatalogPair(
            IModelVersionColumnCatalog primaryVersionColumnCatalog,
            IModelVersionColumnCatalog secondaryVersionColumnCatalog)
        {
            PrimaryVersionColumnCatalog = primaryVersionColumnCatalog;
            SecondaryVersionColumnCatalog = secondaryVersionColumnCatalog;
            
            ComparisonProperties = new ComparisonProperties(primaryVersionColumnCatalog, secondaryVersionColumnCatalog);
            // Joins the ids with the primary first, so versions 12 and 15 give "12_15" and the
            // swapped pair gives a different suffix.
            CteSuffix = $"{primaryVersionColumnCatalog.ModelVersionId}_{secondaryVersionColumnCatalog.ModelVersionId}";
        }
    }
    
    
    public class ComparisonProperties
    {
        public string OuterApplyTypeId { get; }
        public string SourceProperty { get; }
        public string TypeProperty { get; }
        
        public ComparisonProperties(
            IModelVersionColumnCatalog primaryColumnCatalog,
            IModelVersionColumnCatalog secondaryColumnCatalog)
        {
            var externalId = primaryColumnCatalog.DataMetadata.ContainsKey("ExternalId") &&
                             secondaryColumnCatalog.DataMetadata.ContainsKey("ExternalId");
            var uniqueId = primaryColumnCatalog.DataMetadata.ContainsKey("UniqueId") &&
                           secondaryColumnCatalog.DataMetadata.ContainsKey("UniqueId");
            
            // ExternalId wins when both catalogs have it, then UniqueId, then SourceId, which is
            // chosen without any key check.
            SourceProperty = externalId ? "ExternalId" : (uniqueId ? "UniqueId" : "SourceId");
            
            var typeExternalId = primaryColumnCatalog.DataMetadata.ContainsKey("TypeExternalId") &&
                                 secondaryColumnCatalog.DataMetadata.ContainsKey("TypeExternalId");
            // Keyed on the UniqueId check rather than a type column, so a pair with both
            // ExternalId and UniqueId on each side matches sources on ExternalId but types on
            // UniqueTypeId.
            TypeProperty = uniqueId ? "UniqueTypeId" : "TypeId";
            
            var outerApplyUniqueTypeId = primaryColumnCatalog.DataMetadata.ContainsKey("UniqueTypeId") &&
                                         secondaryColumnCatalog.DataMetadata.ContainsKey("UniqueTypeId");
            // Decided apart from TypeProperty, so UniqueId on both sides with UniqueTypeId missing
            // on one gives TypeProperty UniqueTypeId but OuterApplyTypeId TypeId.
            OuterApplyTypeId = outerApplyUniqueTypeId ? "UniqueTypeId" : "TypeId";
        }
    }
}
