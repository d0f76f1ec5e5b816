namespace Assemble.Data.Interfaces;

using System.Collections.Generic;
using System.Threading.Tasks;
using Assemble.Public.Data;
using Assemble.Domain.Entities;
using AssemblePropertyType = Assemble.Domain.Entities.AssemblePropertyType;

/// <summary>
/// Interface for <see cref="PropertyTypeRepository"/>.
/// </summary>
public interface IPropertyTypeRepository
{
	/// <summary>
	/// Gets all property types.
	/// </summary>
	/// <returns name="AssemblePropertyType">An enumerable of property types.</returns>
	IEnumerable<AssemblePropertyType> FindAllWithMetadata();

	/// <summary>
	/// Gets all property types.
	/// </summary>
	/// <returns name="AssemblePropertyType">An enumerable of property types.</returns>
	Task<IEnumerable<AssemblePropertyType>> FindAllWithMetadataAsync();

	/// <summary>
	/// Returns a set of possible Assemble Property Type Options.
	/// </summary>
	/// <returns>
	/// Enumerable of AssemblePropertyTypeOption.
	/// </returns>
	IEnumerable<PropertyTypeOption> GetAssemblePropertyTypeOptions();

	/// <summary>
	/// Returns a set of possible Assemble Property Type Options.
	/// </summary>
	/// <returns>
	/// Async enumerable of AssemblePropertyTypeOption.
	/// </returns>
	Task<IEnumerable<PropertyTypeOption>> GetAssemblePropertyTypeOptionsAsync();
}
