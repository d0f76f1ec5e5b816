/*
 * Contract for remapping selected models and rule sets through an int-to-int model map, and for
 * updating a federated view's rules to display units.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Assemble.Domain.BusinessObjects;

namespace FenleNo.Core.Interfaces;

public interface IFederatedViewService
{
    Task<List<FederatedViewSelectedModel>> MapModels(IEnumerable<FederatedViewSelectedModel> models, IReadOnlyDictionary<int, int> modelMap);
    Task<RuleSet> MapRules(RuleSet rules, IReadOnlyDictionary<int, int> modelMap);
    Task UpdateViewRulesToDisplayUnits(FederatedView view);
}
