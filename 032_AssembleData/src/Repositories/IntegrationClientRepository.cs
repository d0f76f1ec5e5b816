/*
 * Adds enabled-client queries and a single save method to the generic Dapper repository for
 * IntegrationClient. Client IDs are taken from the enabled rows and deduplicated, because several
 * rows may share a ClientId.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

using Assemble.Data.Interfaces;
using Assemble.Domain.Entities.Integration;

using MicroOrm.Dapper.Repositories;

namespace Assemble.Data.Repositories
{
    public class IntegrationClientRepository : DapperRepository<IntegrationClient>, IIntegrationClientRepository
    {
        public IntegrationClientRepository(IDbConnection connection) : base(connection)
        {
        }

        public IEnumerable<string> GetEnabledClientIds()
        {
			// Two enabled rows with the same ClientId yield that ID once.
			return GetEnabledIntegrationClients().Select(ic => ic.ClientId).Distinct();
        }

        public async Task<IEnumerable<string>> GetEnabledClientIdsAsync()
        {
			return (await GetEnabledIntegrationClientsAsync()).Select(ic => ic.ClientId).Distinct();
		}

		public IEnumerable<IntegrationClient> GetEnabledIntegrationClients()
        {
			return FindAll(ic => ic.IsEnabled);
        }

        public Task<IEnumerable<IntegrationClient>> GetEnabledIntegrationClientsAsync()
        {
			return FindAllAsync(ic => ic.IsEnabled);
        }

        public bool InsertOrUpdate(IntegrationClient integrationClient)
        {
            // Id 0 marks an unsaved client, so Id 0 inserts and Id 7 updates. The result is
            // whatever the base Insert or Update returns.
            return integrationClient.Id != 0 ? Update(integrationClient) : Insert(integrationClient);
		}
	}
}
