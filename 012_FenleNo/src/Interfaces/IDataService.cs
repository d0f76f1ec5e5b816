/*
 * Generic persistence contract for entities of type T keyed by TId, covering lookups by id, by
 * expression or all, existence checks, and create, build, save and delete, some with async forms.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

using Assemble.Domain.Core;

namespace FenleNo.Interfaces
{
    public interface IDataService<T, in TId>
    {
        T FindById(TId id);
        Task<T> FindByIdAsync(TId id);
        IEnumerable<T> FindBy(Expression<Func<T, bool>> expression);
        Task<IEnumerable<T>> FindByAsync(Expression<Func<T, bool>> expression);
        IEnumerable<T> FindAll();
        Task<IEnumerable<T>> FindAllAsync();
        bool Exists(Expression<Func<T, bool>> expression);
        bool Create(T item);
        bool Build(T item);
        bool Save(T item);
        bool Delete(T item);
        Task<bool> DeleteAsync(T item, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Shorthand for entities with int ids.
    /// </summary>
    public interface IDataService<T> : IDataService<T, int> { }
}
