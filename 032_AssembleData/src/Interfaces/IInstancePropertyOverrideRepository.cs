/*
 * Declares storage for instance property overrides. It can list all overrides, create and delete
 * them, and find those matching an actual property name, returned as matched records.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Assemble.Domain.Entities;
using Assemble.Domain.BusinessObjects;

namespace Assemble.Data.Interfaces;

public interface IInstancePropertyOverrideRepository
{
	IEnumerable<InstancePropertyOverride> GetAll();

	Task<IEnumerable<InstancePropertyOverride>> GetAllAsync();

	IEnumerable<MatchedInstancePropertyOverride> Matching(string actualPropertyName);

	void Create(InstancePropertyOverride instancePropertyOverride);

	Task CreateAsync(InstancePropertyOverride instancePropertyOverride);

	/// <summary>
	/// Delete reports a bool result, while Create returns nothing.
	/// </summary>
	bool Delete(InstancePropertyOverride instancePropertyOverride);

	Task<bool> DeleteAsync(InstancePropertyOverride instancePropertyOverride);
}
