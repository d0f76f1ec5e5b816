/*
 * Dapper repository for TakeoffGrouping that declares its own getters, insert, save and delete
 * beside the inherited members. InsertDapper returns the grouping, while save and delete report a
 * bool.
 */
using Assemble.Domain.Entities;
using MicroOrm.Dapper.Repositories;

namespace Assemble.Data.Interfaces;

public interface ITakeoffGroupingRepository : IDapperRepository<TakeoffGrouping>
{
    IEnumerable<TakeoffGrouping> GetAll();
    Task<IEnumerable<TakeoffGrouping>> GetAllAsync();
    TakeoffGrouping GetById(int id);
    Task<TakeoffGrouping> GetByIdAsync(int id);
    TakeoffGrouping InsertDapper(TakeoffGrouping grouping);
    bool SaveDapper(TakeoffGrouping grouping);
    Task<bool> SaveAsync(TakeoffGrouping grouping);
    bool DeleteDapper(TakeoffGrouping grouping);
    Task<bool> DeleteAsync(TakeoffGrouping grouping);
}
