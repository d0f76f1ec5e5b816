/*
 * Declares name-based lookups for NullSourceType entities on top of the generic IDataService
 * operations.
 */
using Assemble.Domain.Entities;

namespace FenleNo.Interfaces
{
    public interface INullSourceTypeService : IDataService<NullSourceType>
    {
        NullSourceType FindByName(string name);
        NullSourceType FindOrCreateByName(string name);

    }
}
