/*
 * Declares generic create, save, delete, find-by-int-id and list-all operations for items of T.
 */
namespace FenleNo.Interfaces;

public interface IRestService<T>
{
    T Create(T item);
    T Save(T item);
    void Delete(T item);
    T Find(int id);
    IEnumerable<T> FindAll();
}
