/*
 * Persistence contract for Discipline business objects. It pairs each synchronous operation with
 * an Async form taking an optional cancellation token: refresh, insert, update, insert-or-update,
 * delete, lookup by id and listing. Writes report success as a bool.
 */
using Assemble.Domain.BusinessObjects;

namespace Assemble.Data.Interfaces;

public interface IDisciplineRepository
{
    Discipline Refresh(Discipline item);
    Task<Discipline> RefreshAsync(Discipline item, CancellationToken cancellationToken = default);
    bool Insert(Discipline item);
    Task<bool> InsertAsync(Discipline item, CancellationToken cancellationToken = default);
    bool Update(Discipline item);
    Task<bool> UpdateAsync(Discipline item, CancellationToken cancellationToken = default);
    bool InsertOrUpdate(Discipline item);
    Task<bool> InsertOrUpdateAsync(Discipline item, CancellationToken cancellationToken = default);
    bool Delete(Discipline item);
    Task<bool> DeleteAsync(Discipline item, CancellationToken cancellationToken = default);
    /// <summary>
    /// The id type is a free generic parameter with no constraint tying it to Discipline's key.
    /// </summary>
    Discipline GetById<TId>(TId id);
    Task<Discipline> GetByIdAsync<TId>(TId id, CancellationToken cancellationToken = default);
    IList<Discipline> List();
    Task<IList<Discipline>> ListAsync(CancellationToken cancellationToken = default);
}
