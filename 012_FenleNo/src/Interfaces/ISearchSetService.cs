/*
 * Declares a generator that turns model versions or version pairs, a TakeoffGrouping, and an
 * optional filter set and rule set into a single string.
 */
using Assemble.Domain.Entities;
using Assemble.Domain.BusinessObjects;
using Assemble.Domain.Entities.Takeoff;
using Assemble.Domain.Persistence;

namespace FenleNo.Interfaces;

public interface ISearchSetService
{
    /// <summary>
    /// Omitting filters or ruleSet passes null, and includeInstances defaults to true.
    /// </summary>
    string Generate(ModelVersion[] modelVersions, TakeoffGrouping grouping, bool includeInstances = true,
        IEnumerable<FilterRule> filters = null, RuleSet ruleSet = null);
    string Generate(ModelVersionPair[] versionPairs, TakeoffGrouping grouping, bool includeInstances = true,
        IEnumerable<FilterRule> filters = null, RuleSet ruleSet = null);
}
