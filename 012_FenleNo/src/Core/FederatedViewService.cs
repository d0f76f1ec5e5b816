/*
 * Rebuilds a federated view's model selection and rules for a new set of models, using a map from
 * old model ids to new ones, and drops entries whose ids are not in the map. Model selections are
 * recreated here, while rules tied to a model are copied through the instance-set repository so
 * they point at the new id. Converting a view's rules to display units is handed to the project
 * service.
 */
using Assemble.Domain.BusinessObjects;
using Assemble.Data.Interfaces;
using FenleNo.Core.Interfaces;
using FenleNo.Interfaces;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FenleNo.Core
{
    public class FederatedViewService : IFederatedViewService
    {
        private readonly IInstanceSetRepository _instanceSetRepository;
        private readonly IProjectService _projectService;

        public FederatedViewService(IInstanceSetRepository instanceSetRepository, IProjectService projectService)
        {
            _instanceSetRepository = instanceSetRepository;
            _projectService = projectService;
        }

        public async Task<List<FederatedViewSelectedModel>> MapModels(IEnumerable<FederatedViewSelectedModel> models, IReadOnlyDictionary<int, int> modelMap)
        {
            // Null models or a null map give an empty list rather than null, and only ModelId is
            // carried into each new entry.
            var newModels = new List<FederatedViewSelectedModel>();
            if (models != null && modelMap != null)
            {
                foreach (var federatedViewSelectedModel in models)
                {
                    if (!modelMap.TryGetValue(federatedViewSelectedModel.ModelId, out var newModelId))
                    {
                        continue;
                    }

                    var newModel = new FederatedViewSelectedModel
                                   {
                                       ModelId = newModelId,
                                   };

                    newModels.Add(newModel);
                }
            }

            // The list is built synchronously; awaiting Task.FromResult just hands it back.
            var result = await Task.FromResult(newModels);
            return result;
        }

        public async Task<RuleSet> MapRules(RuleSet rules, IReadOnlyDictionary<int, int> modelMap)
        {
            var newRules = new RuleSet();

            if (rules != null)
            {
                foreach (var rule in rules.Rules)
                {
                    // Rules with no TargetId belong to no model, so they are copied as they are
                    // and kept even when modelMap is null.
                    if (!rule.TargetId.HasValue)
                    {
                        var aloneRule = rule.Copy();
                        newRules.Rules.Add(aloneRule);
                        continue;
                    }

                    if (modelMap != null)
                    {
                        // A targeted rule survives only if its target is mapped; each copy is
                        // awaited in turn, so the output keeps the input order.
                        if (modelMap.TryGetValue(rule.TargetId.Value, out var newModelId))
                        {
                            var newRule = await _instanceSetRepository.CopyRuleWithInstanceSetsAsync(rule, newModelId);
                            newRules.Rules.Add(newRule);
                        }
                    }
                }
            }

            return newRules;
        }

        public async Task UpdateViewRulesToDisplayUnits(FederatedView view)
        {
            // toReferenceUnits: false selects conversion to display units rather than to reference
            // units.
            await _projectService.UpdateVisibilityRulesUnitsAsync(view, toReferenceUnits: false);
        }
    }
}
