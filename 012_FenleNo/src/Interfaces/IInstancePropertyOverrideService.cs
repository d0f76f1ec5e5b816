/*
 * An empty interface over IDataService of InstancePropertyOverride that adds no members of its
 * own.
 */
using Assemble.Domain.BusinessObjects;

namespace FenleNo.Interfaces
{
    public interface IInstancePropertyOverrideService : IDataService<InstancePropertyOverride>
    {
    }
}
