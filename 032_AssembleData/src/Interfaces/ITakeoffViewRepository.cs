/*
 * Dapper repository for TakeoffView with its own by-id read and a Save returning bool.
 */
using Assemble.Domain.Entities;
using MicroOrm.Dapper.Repositories;

namespace Assemble.Data.Interfaces;

public interface ITakeoffViewRepository : IDapperRepository<TakeoffView>
{
    TakeoffView GetByIdDapper<TId>(TId id);
    bool Save(TakeoffView item);
}
