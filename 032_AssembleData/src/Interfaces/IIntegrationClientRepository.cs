/*
 * Adds queries for enabled integration clients, as ids or full records, to the inherited generic
 * Dapper repository contracts.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Assemble.Domain.Entities.Integration;
using MicroOrm.Dapper.Repositories;
using MicroOrm.Dapper.Repositories.SqlGenerator;

namespace Assemble.Data.Interfaces;

public interface IIntegrationClientRepository : IDapperRepository<IntegrationClient>, IReadOnlyDapperRepository<IntegrationClient>
{
	IEnumerable<string> GetEnabledClientIds();

	Task<IEnumerable<string>> GetEnabledClientIdsAsync();

	IEnumerable<IntegrationClient> GetEnabledIntegrationClients();

	Task<IEnumerable<IntegrationClient>> GetEnabledIntegrationClientsAsync();

	/// <summary>
	/// Insert-or-update in one call, reporting success as bool.
	/// </summary>
	bool InsertOrUpdate(IntegrationClient integrationClient);
}
