/*
 * Declares generic persistence for T in which lookups and ordering take Expression<Func<...>>
 * trees that implementations can inspect.
 */
using System.Linq.Expressions;

namespace FenleNo.Interfaces;

public interface ISessionDataService<T>
{
    T Save(T item);
    void Delete(T item);
    T Find(int id);
    T FindBy(Expression<Func<T, bool>> query);
    IEnumerable<T> FindAll();
    IEnumerable<T> FindAll(Expression<Func<T, object>> orderBy);
    IEnumerable<T> FindAllBy(Expression<Func<T, bool>> query);
}
