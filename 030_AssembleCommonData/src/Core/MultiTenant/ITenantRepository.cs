using System.Threading.Tasks;
using Assemble.Domain.Entities.Tenant;

namespace Assemble.Common.Data.Core.MultiTenant {
    /// <summary>
    /// Loads tenants by identifier. InvalidateTenantsCache drops the cached tenants so that the
    /// next lookup reloads them.
    /// </summary>
    public interface ITenantRepository<TTenant> where TTenant : AppTenant {
        TTenant GetTenant(string identifier);
        Task<TTenant> GetTenantAsync(string identifier);

        /// <summary>
        /// Gets already Loaded <see cref="AppTenant"/> <para/>
        /// (In case where identification strategy don't use app path)
        /// </summary>
        TTenant GetDefaultTenant(string tenantIdentifier);
        bool InvalidateTenantsCache();
    }
}
