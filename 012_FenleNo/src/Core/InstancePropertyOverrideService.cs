/*
 * Exposes data access for InstancePropertyOverride records through the generic DataService base,
 * which receives the injected Dapper repository unchanged.
 */
using Assemble.Data.Interfaces;
using Assemble.Domain.BusinessObjects;
using FenleNo.Interfaces;
using MicroOrm.Dapper.Repositories;

namespace FenleNo.Core;

public class InstancePropertyOverrideService : DataService<InstancePropertyOverride>,
    IInstancePropertyOverrideService
{
    public InstancePropertyOverrideService(IDapperRepository<InstancePropertyOverride> repository)
        : base(repository)
    {
    }
}
