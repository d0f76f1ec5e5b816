/*
 * Dapper-backed repository for HubDependent rows that adds two single-record lookups, one matching
 * AppName and one matching ClientId, on top of the inherited generic CRUD operations.
 */
using System.Data;
using System.Linq.Expressions;
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using MicroOrm.Dapper.Repositories;

namespace Assemble.Data.Repositories;

public class HubDependentRepository : DapperRepository<HubDependent>, IHubDependentRepository
{
    public HubDependentRepository(IDbConnection connection) : base(connection) { }
    
    public HubDependent? GetByAppName(string appName)
    {
        return Find(x => x.AppName == appName);
    }

    public HubDependent? GetByClientId(string clientId)
    {
        return Find(x => x.ClientId == clientId);
    }
}
