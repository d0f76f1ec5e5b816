/*
 * Async contract for creating, updating, deleting, getting by id and listing a reference type;
 * every call can be cancelled, and the id's type is chosen per call.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Assemble.Data.Interfaces
{
    public interface IBasicRepositoryAsync<T> where T : class
    {
        Task<bool> InsertAsync(T item, CancellationToken cancellationToken = default);
        Task<bool> UpdateAsync(T item, CancellationToken cancellationToken = default);
        Task<bool> DeleteAsync(T item, CancellationToken cancellationToken = default);
        Task<T> GetByIdAsync<TId>(TId id, CancellationToken cancellationToken = default);
        Task<IList<T>> ListAsync(CancellationToken cancellationToken = default);
    }
}
