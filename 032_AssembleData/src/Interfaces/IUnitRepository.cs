/*
 * Dapper repository for Unit, adding lookups by DimensionType and by a list of unit names, plus
 * all units with their dimension types.
 */
using Assemble.Domain.Entities;
using MicroOrm.Dapper.Repositories;

namespace Assemble.Data.Interfaces;

public interface IUnitRepository : IDapperRepository<Unit>
{
    IList<Unit> FindByUnitType(DimensionType dimensionType);
    IEnumerable<Unit> GetAllWithDimensionTypes();
    Task<IEnumerable<Unit>> GetAllWithDimensionTypesAsync();
    IEnumerable<Unit> FindAllWhereIn(List<string> unitNames);
}
