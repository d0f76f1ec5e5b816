/*
 * Extends IDataService for TakeoffGrouping with Dapper-suffixed synchronous methods and
 * Task-returning methods for listing, fetching by id, inserting, saving and deleting.
 */
using Assemble.Domain.Entities;
using Dapper;
using MicroOrm.Dapper.Repositories;

namespace FenleNo.Interfaces;

public interface ITakeoffGroupingService : IDataService<TakeoffGrouping>
{
    IEnumerable<TakeoffGrouping> GetAllDapper();
    Task<IEnumerable<TakeoffGrouping>> GetAllAsync();
    TakeoffGrouping GetByIdDapper(int id);
    /// <summary>
    /// Two async fetch-by-id forms are declared, this and GetByIdAsync, with the same parameter
    /// list.
    /// </summary>
    Task<TakeoffGrouping> GetByIdDapperAsync(int id);
    Task<TakeoffGrouping> GetByIdAsync(int id);
    TakeoffGrouping InsertDapper(TakeoffGrouping grouping);
    Task<TakeoffGrouping> InsertAsync(TakeoffGrouping grouping);
    /// <summary>
    /// Save and delete report a bool, while insert returns a TakeoffGrouping.
    /// </summary>
    bool SaveDapper(TakeoffGrouping grouping);
    Task<bool> SaveAsync(TakeoffGrouping grouping);
    bool DeleteDapper(TakeoffGrouping grouping);
    Task<bool> DeleteAsync(TakeoffGrouping grouping);
}
