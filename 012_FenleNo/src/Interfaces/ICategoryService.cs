/*
 * Generic data service for categories with a lookup by name, in synchronous and cancellable
 * asynchronous forms.
 */
using System.Threading;
using System.Threading.Tasks;

using Assemble.Domain.Entities;

namespace FenleNo.Interfaces
{
    public interface ICategoryService : IDataService<Category>
    {
        Category FindByName(string name);
        Task<Category> FindByNameAsync(string name, CancellationToken cancellationToken = default);
    }
}
