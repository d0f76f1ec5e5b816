/*
 * Contract for takeoff work over model version data: element selection, takeoff objects and edit
 * info across several versions, and column catalogs and property metadata for one version. It also
 * covers instance rule merging and intersection, grouped and hierarchical takeoff reads,
 * two-version comparisons, and edits to takeoff values. Many operations have an Async twin with
 * matching parameters. Multi-version calls take a Dictionary keyed by ModelVersion, holding one
 * EditQuery per version, plus a FederatedColumnCatalog spanning those versions.
 */
using Assemble.Data.Readers;
using Assemble.Data.Repositories;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;

namespace Assemble.Data.Interfaces;

/// <summary>
/// Takeoff queries, comparisons, edits and instance rules over the model version schemas.
/// </summary>
public interface ITakeoffRepository
{
    /// <summary>
    /// Text and numeric forms of the multiple-values signifier, exposed so callers can recognize it
    /// in results.
    /// </summary>
    string MultipleValuesSignifierValue { get; }
    int NumericMultipleValuesSignifierValue { get; }
    /// <summary>
    /// Returns (long, string) pairs. Callers that name no source document pass the default 0 for
    /// sourceDocumentId.
    /// </summary>
    List<Tuple<long, string>> GetElementSelections(Dictionary<ModelVersion, EditQuery> queries, FederatedColumnCatalog columnCatalog, string categoryName, long sourceDocumentId = 0);
    Task<List<Tuple<long, string>>> GetElementSelectionsAsync(Dictionary<ModelVersion, EditQuery> queries, FederatedColumnCatalog columnCatalog, string categoryName, long sourceDocumentId = 0, CancellationToken cancellation = default);
    /// <summary>
    /// Of the three catalog overloads, only the last lets the caller request metadata loading and
    /// pass a cancellation token, which has no default there.
    /// </summary>
    IModelVersionColumnCatalog GetColumnCatalog(ModelVersion modelVersion);
    Task<IModelVersionColumnCatalog> GetColumnCatalogAsync(ModelVersion modelVersion);
    Task<IModelVersionColumnCatalog> GetColumnCatalogAsync(ModelVersion modelVersion, bool ensureMetadataLoaded, CancellationToken cancellationToken);
    InstanceRule MergeInstanceRule(InstanceRule rule);
    Task<InstanceRule> MergeInstanceRuleAsync(InstanceRule rule);
    /// <summary>
    /// The overloads taking conditions carry an add flag that defaults to true. The synchronous one
    /// marks conditions as nullable; the async one does not.
    /// </summary>
    InstanceRule MergeInstanceRule(InstanceRule rule, IEnumerable<Condition>? conditions, bool add = true);
    Task<InstanceRule> MergeInstanceRuleAsync(InstanceRule rule, IEnumerable<Condition> conditions, bool add = true);
    /// <summary>
    /// filterRuleConverter receives filter rules and a version's column catalog and returns filter
    /// rules. The same delegate shape recurs in CreateInstanceSet and both intersection methods.
    /// </summary>
    IEnumerable<InstanceRule> MergeInstanceRules(ModelVersion version, IEnumerable<InstanceRule> existingRules, IEnumerable<Rule> newRules, Func<IEnumerable<FilterRule>, IModelVersionColumnCatalog, IEnumerable<FilterRule>> filterRuleConverter, RuleAction action);
    Task<IEnumerable<InstanceRule>> MergeInstanceRulesAsync(ModelVersion version, IEnumerable<InstanceRule> existingRules, IEnumerable<Rule> newRules, Func<IEnumerable<FilterRule>, IModelVersionColumnCatalog, IEnumerable<FilterRule>> filterRuleConverter, RuleAction action);
    /// <summary>
    /// One overload builds a rule from a Guid and a count, the other from explicit conditions;
    /// targetId may be null in both, and setIsExcludedByProperty defaults to true.
    /// </summary>
    InstanceRule CreateInstanceRule(Guid guid, int count, int? targetId, int versionId, bool isExcluded, bool setIsExcludedByProperty = true);
    InstanceRule CreateInstanceRule(List<Condition> conditions, int? targetId, int versionId, bool isExcluded);
    InstanceRule CreateInstanceSet(ModelVersion version, IEnumerable<Rule> propertyRules, Func<IEnumerable<FilterRule>, IModelVersionColumnCatalog, IEnumerable<FilterRule> > filterRuleConverter, bool isExcluded);
    Task<InstanceRule> CreateInstanceSetAsync(ModelVersion version, IEnumerable<Rule> propertyRules, Func<IEnumerable<FilterRule>, IModelVersionColumnCatalog, IEnumerable<FilterRule>> filterRuleConverter, bool isExcluded);
    /// <summary>
    /// The synchronous form reports success as a bool and hands the rule back through an out
    /// parameter. Async methods cannot have out parameters, so the Task form returns an
    /// InstanceRuleIntersection instead.
    /// </summary>
    bool GetInstanceRuleIntersection(Assemble.Domain.Entities.ModelVersion version, Rule ruleToIntersect, InstanceRule instanceRule, System.Func<System.Collections.Generic.IEnumerable<Assemble.Domain.Entities.Takeoff.FilterRule>, Assemble.Domain.Interfaces.IModelVersionColumnCatalog, System.Collections.Generic.IEnumerable<Assemble.Domain.Entities.Takeoff.FilterRule>> filterRuleConverter, out InstanceRule resultingRule);
    System.Threading.Tasks.Task<Assemble.Data.Interfaces.InstanceRuleIntersection> GetInstanceRuleIntersectionAsync(Assemble.Domain.Entities.ModelVersion version, Rule ruleToIntersect, InstanceRule instanceRule, System.Func<System.Collections.Generic.IEnumerable<Assemble.Domain.Entities.Takeoff.FilterRule>, Assemble.Domain.Interfaces.IModelVersionColumnCatalog, System.Collections.Generic.IEnumerable<Assemble.Domain.Entities.Takeoff.FilterRule>> filterRuleConverter);
    bool GroupingValid(TakeoffGrouping grouping, ModelVersion modelVersion);
    Task<bool> GroupingValidAsync(TakeoffGrouping grouping, ModelVersion modelVersion);
    /// <summary>
    /// Single-version takeoff reads each take a Query and one ModelVersion. Only
    /// GetInstancesForItem has an Async twin, and its token defaults to none.
    /// </summary>
    IEnumerable<TakeoffGroup> GetGroupByForModelVersion(Query query, ModelVersion modelVersion);
    IEnumerable<TakeoffItem> GetItemsForGroupBy(Query query, ModelVersion modelVersion);
    IEnumerable<TakeoffDetail> GetDetailsForInstance(Query query, ModelVersion modelVersion);
    IEnumerable<TakeoffInstance> GetInstancesForItem(Query query, ModelVersion modelVersion);
    Task<IEnumerable<TakeoffInstance>> GetInstancesForItemAsync(Query query, ModelVersion modelVersion, CancellationToken cancellationToken = default(CancellationToken));
    /// <summary>
    /// expandLevel may be null and nodePaths holds lists of strings. A params array must come last,
    /// so the Async form places its CancellationToken before modelVersions.
    /// </summary>
    IEnumerable<DynamicPropertiesObject> GetTakeoffHierarchy(Query query, int? expandLevel, IList<List<string>> nodePaths, params ModelVersion[] modelVersions);
    Task<IEnumerable<DynamicPropertiesObject>> GetTakeoffHierarchyAsync(Query query, int? expandLevel, IList<List<string>> nodePaths, CancellationToken cancellation, params ModelVersion[] modelVersions);
    /// <summary>
    /// Further hierarchy overloads take ModelVersionPair values or a primary and a secondary
    /// version, with expandLevel defaulting to null.
    /// </summary>
    IEnumerable<DynamicPropertiesObject> GetTakeoffHierarchy(Query query, int? expandLevel = null, params ModelVersionPair[] versionPairs);
    IEnumerable<DynamicPropertiesObject> GetTakeoffHierarchy(Query query, ModelVersion primaryModelVersion, ModelVersion secondarymodelVersion, int? expandLevel = null);
    /// <summary>
    /// Metadata overloads narrow by column names, by a Query or by filter rules; confirmUnitCost
    /// defaults to false wherever it appears.
    /// </summary>
    IEnumerable<PropertyMetadata> GetPropertyMetadata(ModelVersion modelVersion, IEnumerable<string> columnNames);
    IEnumerable<PropertyMetadata> GetPropertyMetadata(ModelVersion modelVersion);
    Task<IEnumerable<PropertyMetadata>> GetPropertyMetadataAsync(ModelVersion modelVersion);
    IEnumerable<PropertyMetadata> GetPropertyMetadata(ModelVersion modelVersion, Query query, bool confirmUnitCost = false);
    Task<IEnumerable<PropertyMetadata>> GetPropertyMetadataAsync(ModelVersion modelVersion, Query query, bool confirmUnitCost = false);
    IEnumerable<PropertyMetadata> GetPropertyMetadata(ModelVersion modelVersion, IEnumerable<FilterRule> filters, bool confirmUnitCost = false);
    Task<IEnumerable<PropertyMetadata>> GetPropertyMetadataAsync(ModelVersion modelVersion, IEnumerable<FilterRule> filters, bool confirmUnitCost = false);
    /// <summary>
    /// Dictionary-shaped metadata for one version, with string or PropertyMetadata values; only the
    /// PropertyMetadata form has an Async twin.
    /// </summary>
    Dictionary<string, string> GetStringColumnMetadata(ModelVersion modelVersion);
    Dictionary<string, PropertyMetadata> GetColumnMetadata(ModelVersion modelVersion);
    Task<Dictionary<string, PropertyMetadata>> GetColumnMetadataAsync(ModelVersion modelVersion);
    Dictionary<string, string> GetAvailableColumns(ModelVersion modelVersion);
    /// <summary>
    /// Multi-version forms keyed by ModelVersion, with the columns to include passed explicitly;
    /// GetEditInfo also takes typeAheads and, in its Async form, an optional token.
    /// </summary>
    ITakeoff GetTakeoffObject(Dictionary<ModelVersion, EditQuery> queries, FederatedColumnCatalog columnCatalog, IList<string> columns);
    Task<ITakeoff> GetTakeoffObjectAsync(Dictionary<ModelVersion, EditQuery> queries, FederatedColumnCatalog columnCatalog, IList<string> columns);
    EditInfo GetEditInfo(Dictionary<ModelVersion, EditQuery> queries, FederatedColumnCatalog columnCatalog, IList<string> columns, IList<string> typeAheads);
    Task<EditInfo> GetEditInfoAsync(Dictionary<ModelVersion, EditQuery> queries, FederatedColumnCatalog columnCatalog, IList<string> columns, IList<string> typeAheads, CancellationToken cancellation = default);
    /// <summary>
    /// objectId and filters both default to null, so a bare call needs only the version and
    /// property name.
    /// </summary>
    IEnumerable<string> GetPropertyValues(ModelVersion version, string propertyName, long? objectId = null, IEnumerable<FilterRule> filters = null);
    Task<IEnumerable<string>> GetPropertyValuesAsync(ModelVersion version, string propertyName, long? objectId = null, IEnumerable<FilterRule> filters = null);
    /// <summary>
    /// Returns (long, long, string) triples; assemblyCodeProjectId must be passed but may be null,
    /// and rules defaults to null.
    /// </summary>
    IEnumerable<Tuple<long, long, string>> GetInstancePropertyValues(ModelVersion version, string propertyName, int? assemblyCodeProjectId, RuleSet rules = null);
    Task<IEnumerable<Tuple<long, long, string>>> GetInstancePropertyValuesAsync(ModelVersion version, string propertyName, int? assemblyCodeProjectId, RuleSet rules = null);
    /// <summary>
    /// Two-version comparisons take a Query plus a primary and a secondary version; only
    /// GetComparisonInstances has an Async twin.
    /// </summary>
    IEnumerable<ComparisonTakeoffItem> GetComparisonItems(Query query, ModelVersion primaryModelVersion, ModelVersion secondaryModelVersion);
    IEnumerable<ComparisonTakeoffInstance> GetComparisonInstances(Query query, ModelVersion primaryModelVersion, ModelVersion secondaryModelVersion);
    Task<IEnumerable<ComparisonTakeoffInstance>> GetComparisonInstancesAsync(Query query, ModelVersion primaryModelVersion, ModelVersion secondaryModelVersion);
    IEnumerable<ComparisonTakeoffGroup> GetComparisonGroupBy(Query query, ModelVersion primaryModelVersion, ModelVersion secondaryModelVersion);
    IEnumerable<ComparisonTakeoffDetail> GetComparisonDetails(Query query, ModelVersion primaryModelVersion, ModelVersion secondaryModelVersion);
    /// <summary>
    /// columnCatalog defaults to null, so callers may omit it.
    /// </summary>
    IEnumerable<AvailableTakeoffQuantity> GetAvailableTakeoffQuantities(Query query, ModelVersion modelVersion, IModelVersionColumnCatalog columnCatalog = null);
    /// <summary>
    /// Query and EditQuery overloads; useScopedMetadata defaults to true.
    /// </summary>
    ITakeoff GetTakeoffObject(Query query, ModelVersion modelVersion, bool useScopedMetadata = true);
    ITakeoff GetTakeoffObject(EditQuery query, ModelVersion modelVersion, bool useScopedMetadata = true);
    List<long> UpdateTakeoffObjects(EditQuery query, ModelVersion modelVersion, IEnumerable<MutableTakeoffValue> updates);
    /// <summary>
    /// For the same EditQuery and version, one method returns SQL text and the other a
    /// List&lt;long&gt;.
    /// </summary>
    string GetEffectedInstanceIdSql(EditQuery query, ModelVersion modelVersion);
    List<long> GetEffectedInstanceIds(EditQuery query, ModelVersion modelVersion);
    void AlignAssemblePropertyValues(ModelVersion fromVersion, ModelVersion toVersion);
    /// <summary>
    /// The Async form's CancellationToken has no default, so callers must always pass one.
    /// </summary>
    IEnumerable<TakeoffInstance> GetInstances(IEnumerable<ModelVersion> versions, Domain.Entities.Takeoff.Query query, FederatedColumnCatalog federatedColumnCatalog);
    Task<IEnumerable<TakeoffInstance>> GetInstancesAsync(IEnumerable<ModelVersion> versions, Domain.Entities.Takeoff.Query query, FederatedColumnCatalog federatedColumnCatalog, CancellationToken cancellation);
    int AssemblyCodeDepth(ModelVersion modelVersion);
    Task<int> AssemblyCodeDepthAsync(ModelVersion modelVersion);
    /// <summary>
    /// Unlike most single-version reads here, it has no Async twin.
    /// </summary>
    IEnumerable<AssembleObject> GetAllObjectsForModelVersion(ModelVersion modelVersion);
}
