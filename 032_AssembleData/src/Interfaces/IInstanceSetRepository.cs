/*
 * Declares reads of instance sets by model or by Guid, and copying. A single set can be copied
 * into a model, yielding a new Guid. A rule can be copied together with its sets under a new id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

using Assemble.Data.Repositories;
using Assemble.Domain.Entities;
using Assemble.Domain.BusinessObjects;
using Rule = Assemble.Domain.BusinessObjects.Rule;

namespace Assemble.Data.Interfaces;

public interface IInstanceSetRepository
{
	IEnumerable<InstanceSet> GetInstanceSetsForModel(int modelId);

	Task<IEnumerable<InstanceSet>> GetInstanceSetsForModelAsync(int modelId);

	InstanceSet GetInstanceSet(Guid guid);

	Task<InstanceSet> GetInstanceSetAsync(Guid guid);

	Guid CopyInstanceSet(Guid fromGuid, int modelId);

	Task<Guid> CopyInstanceSetAsync(Guid fromGuid, int modelId);

	/// <summary>
	/// Returns the copied Rule, so callers work with the returned object rather than the one passed
	/// in.
	/// </summary>
	Rule CopyRuleWithInstanceSets(Rule rule, int newId);

	Task<Rule> CopyRuleWithInstanceSetsAsync(Rule rule, int newId);
}
