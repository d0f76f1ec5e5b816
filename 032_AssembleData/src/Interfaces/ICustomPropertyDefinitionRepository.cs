using System.Collections.Generic;
using System.Threading.Tasks;
using Assemble.Domain.Entities;
using MicroOrm.Dapper.Repositories;
using MicroOrm.Dapper.Repositories.SqlGenerator;

namespace Assemble.Data.Interfaces;

/// <summary>
/// An interface using to define methods available from within the
/// <see cref="CustomPropertyDefinitionRepository"/> service
/// </summary>
public interface ICustomPropertyDefinitionRepository : IDapperRepository<CustomPropertyDefinition>, IReadOnlyDapperRepository<CustomPropertyDefinition>
{
    /// <summary>
    ///     Returns a list of custom properties for a certain category.
    /// </summary>
    /// <returns>An enumerable <see cref="CustomPropertyDefinition"/>.</returns>
    IEnumerable<CustomPropertyDefinition> GetByCategory(Category category);

    /// <summary>
    /// Async form of the category lookup.
    /// </summary>
    Task<IEnumerable<CustomPropertyDefinition>> GetByCategoryAsync(Category category);
    /// <summary>
    /// Returns every definition regardless of category.
    /// </summary>
    IEnumerable<CustomPropertyDefinition> GetAll();
    Task<IEnumerable<CustomPropertyDefinition>> GetAllAsync();
}
