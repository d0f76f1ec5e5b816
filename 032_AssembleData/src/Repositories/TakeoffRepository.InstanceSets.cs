/*
 * Turns property rules into SQL that records a set of model instances, runs it through Dapper on
 * Connection, and wraps the result in an InstanceRule. It also prepares the inputs for merging
 * instance rules. CreateInstanceSet and CreateInstanceSetAsync check their arguments, build a
 * Query grouped by category, family and type, and let SqlQueryVisitor render the SQL. They then
 * read the Guid and Count of the first returned row. GetSqlQuery takes the same route for merges
 * and also passes the exclusion flags and target guid. Both SQL paths read the
 * "turn-off-curtain-wall-ghost-filter" setting, which defaults to false.
 */
using Dapper;
using Assemble.Common.Environment;
using Assemble.Data.Readers;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Interfaces;

namespace Assemble.Data.Repositories
{
    public partial class TakeoffRepository
    {
        /// <summary>
        /// Returns a tuple: whether rules must be rebuilt (true only for Union or Clear), the
        /// existing rules as a list, and the new rules as a list. Each new rule is normalised
        /// through InvertForNegativeOperators. For every action except Invert, each new rule also
        /// has its exclusion toggled off. Listing empties the existing list, so only the new rules
        /// take part. The lists are fresh, but the InstanceRule objects are the caller's, so
        /// dropping conditions whose Value is "all" changes the caller's rules too.
        /// </summary>
        private (bool, List<InstanceRule>, List<Rule>) InitializeMergeInstanceRulesVariables(IEnumerable<InstanceRule> existingRules, IEnumerable<Rule> newRules, RuleAction action)
        {
            var buildRules = action == RuleAction.Union || action == RuleAction.Clear;    
            var rulesToMerge = newRules.ToList();
            var existingRulesList = existingRules.ToList();
            rulesToMerge.ForEach(r => r.InvertForNegativeOperators());

            if (action != RuleAction.Invert) rulesToMerge.ForEach(dr => dr.ToggleExclusion(false));

            if (action == RuleAction.Listing) existingRulesList.Clear();
            foreach (var er in existingRulesList)
            {
                er.Conditions.RemoveAll(x => x.Value == "all");
            }

            return (buildRules, existingRulesList, rulesToMerge);
        }

        private (Guid Guid, bool IsExcluded,InstanceRule) InitializeVariablePreviousRules(InstanceRule es)
        {
            return (es.Guid, es.IsExcluded, es);
        }

        /// <summary>
        /// Points both ref arguments at newRule, so the caller's guid and merge target move
        /// together.
        /// </summary>
        private void SetGuidAndMergeWith(InstanceRule newRule, ref Guid guid, ref InstanceRule mergeWith)
        {
            guid = newRule.Guid;
            mergeWith = newRule;
        }
        
        /// <summary>
        /// Merge counterpart of CheckParamsAndGetSqlQuery. It performs no null or empty checks, and
        /// it forwards setExclusion, isExcluded and guid to MergeInstanceSetsSql.
        /// </summary>
        private string GetSqlQuery(
            bool isExcluded, 
            bool setExclusion, 
            Guid guid, 
            ModelVersion version, 
            List<Rule> rules, 
            IModelVersionColumnCatalog columnCatalog, 
            Func<IEnumerable<FilterRule>, IModelVersionColumnCatalog, IEnumerable<FilterRule> > filterRuleConverter)
        {
            var query = GetInstanceSetQuery(version, rules, filterRuleConverter: filterRuleConverter);
            query.TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter", false);
         
            var sql = SqlQueryVisitor.MergeInstanceSetsSql(query, columnCatalog, setExclusion, isExcluded, guid);
            
            return sql;
        }

        /// <summary>
        /// When setIsExcludedByProperty is true, isExcluded is assigned through the property
        /// initializer. Otherwise it is passed to the three-argument constructor.
        /// </summary>
        public InstanceRule CreateInstanceRule(Guid guid, int count, int? targetId, int versionId, bool isExcluded, bool setIsExcludedByProperty = true)
        {
            if (setIsExcludedByProperty) return new InstanceRule(guid, count) {IsExcluded = isExcluded, TargetId = targetId, VersionId = versionId,};

            return new InstanceRule(guid, count, isExcluded) {TargetId = targetId, VersionId = versionId};
        }
        
        public InstanceRule CreateInstanceRule(List<Condition> conditions, int? targetId, int versionId, bool isExcluded)
        {
            return new()
            {
                Conditions = conditions,
                IsExcluded = isExcluded,
                TargetId = targetId,
                VersionId = versionId
            };
        }

        /// <summary>
        /// The rules are materialised once with ToArray for the RuleSet. Grouping is on
        /// CategoryName, FamilyName and TypeName at level 2, with every value left null. Instances
        /// are requested, and the datasource and unique-id provider come from the version.
        /// </summary>
        private static Query GetInstanceSetQuery(ModelVersion version, IEnumerable<Rule> cftRules, Func<IEnumerable<FilterRule>, IModelVersionColumnCatalog, IEnumerable<FilterRule>> filterRuleConverter)
        {
            var rules = cftRules.ToArray();
            var groupSpec = new GroupSpecification { Level = 2 };
            groupSpec.GroupByFieldsAndValues.Add(new Tuple<string, string>("CategoryName", null));
            groupSpec.GroupByFieldsAndValues.Add(new Tuple<string, string>("FamilyName", null));
            groupSpec.GroupByFieldsAndValues.Add(new Tuple<string, string>("TypeName", null));
            return new Query {GroupSpecification = groupSpec, WithInstances = true, RuleSet = new RuleSet(rules), FilterRuleConverter = filterRuleConverter, Datasource = version.ModelDatasource, UniqueIdProvider = version.UniqueIdProvider};
        }

        public InstanceRule CreateInstanceSet(ModelVersion version, IEnumerable<Rule> propertyRules, Func<IEnumerable<FilterRule>, IModelVersionColumnCatalog, IEnumerable<FilterRule> > filterRuleConverter, bool isExcluded)
        {
            var columnCatalog = GetColumnCatalog(version);
            var (isError, sql) = CheckParamsAndGetSqlQuery(version, propertyRules, columnCatalog, filterRuleConverter, isExcluded);
            if (isError)
            {
                return null;
            }

            // First throws if the SQL returns no rows. Each row is dynamic and must expose Guid
            // and Count. TargetId is taken from the first rule only, so with rules for targets 5
            // and 7 the set gets target 5.
            var instanceOperation = Connection.Query(sql).First();
            return CreateInstanceRule(instanceOperation.Guid, instanceOperation.Count, propertyRules.First().TargetId, version.Id, isExcluded);    
        }
        
        public async Task<InstanceRule> CreateInstanceSetAsync(ModelVersion version, IEnumerable<Rule> propertyRules, Func<IEnumerable<FilterRule>, IModelVersionColumnCatalog, IEnumerable<FilterRule>> filterRuleConverter, bool isExcluded)
        {
            // Same flow as CreateInstanceSet, but the column catalog and the query are awaited.
            var columnCatalog = await GetColumnCatalogAsync(version);
            var (isError, sql) = CheckParamsAndGetSqlQuery(version, propertyRules, columnCatalog, filterRuleConverter, isExcluded);
            if (isError)
            {
                return null;
            }

            var instanceOperation = (await Connection.QueryAsync(sql)).First();
            return CreateInstanceRule(instanceOperation.Guid, instanceOperation.Count, propertyRules.First().TargetId, version.Id, isExcluded);    
        }

        /// <summary>
        /// The flag is true only when propertyRules is empty, and callers then return null instead
        /// of running SQL. A null version or null rules throws ArgumentNullException. propertyRules
        /// is enumerated here and again by the caller's First, so a one-shot enumerable would fail.
        /// </summary>
        private (bool,string) CheckParamsAndGetSqlQuery(ModelVersion version, IEnumerable<Rule> propertyRules, IModelVersionColumnCatalog columnCatalog, Func<IEnumerable<FilterRule>, IModelVersionColumnCatalog, IEnumerable<FilterRule> > filterRuleConverter, bool isExcluded)
        {
            if (version == null)
            {
                throw new ArgumentNullException(nameof(version));
            }
            if (propertyRules == null)
            {
                throw new ArgumentNullException(nameof(propertyRules));
            }

            if (!propertyRules.Any())
            {
                return (true,string.Empty);
            }
            
            var query = GetInstanceSetQuery(version, propertyRules,filterRuleConverter);
            query.TurnOffCurtainWallGhostFilter = _environmentService.GetSettingBool("turn-off-curtain-wall-ghost-filter", false);
         
            var sql = SqlQueryVisitor.CreateInstanceSetSql(query, columnCatalog, isExcluded);

            return (false,sql);
        }
    }

}
