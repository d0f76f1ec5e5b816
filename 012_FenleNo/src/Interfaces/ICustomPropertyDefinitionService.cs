/*
 * Generic data service for custom property definitions that adds lookups by category and a full
 * listing, each in synchronous and asynchronous form.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Assemble.Domain.Entities;

namespace FenleNo.Interfaces
{
    public interface ICustomPropertyDefinitionService: IDataService<CustomPropertyDefinition>
    {
        IEnumerable<CustomPropertyDefinition> GetByCategory(Category category);
        Task<IEnumerable<CustomPropertyDefinition>> GetByCategoryAsync(Category category);
        IEnumerable<CustomPropertyDefinition> GetAll();
        Task<IEnumerable<CustomPropertyDefinition>> GetAllAsync();
    }
}
