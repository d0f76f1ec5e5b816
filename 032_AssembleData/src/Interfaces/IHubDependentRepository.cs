/*
 * Dapper repository for HubDependent records that adds single-record lookup by application name or
 * by client id.
 */
using Assemble.Domain.Entities;
using MicroOrm.Dapper.Repositories;
using MicroOrm.Dapper.Repositories.SqlGenerator;

namespace Assemble.Data.Interfaces;

public interface IHubDependentRepository : IDapperRepository<HubDependent>, IReadOnlyDapperRepository<HubDependent>
{
	HubDependent GetByAppName(string appName);

	HubDependent GetByClientId(string clientId);
}
