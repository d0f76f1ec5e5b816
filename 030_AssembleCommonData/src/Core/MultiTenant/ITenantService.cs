/*
 * Resolves the current tenant, synchronously or asynchronously, and clears cached tenants;
 * connections read the tenant's ConnectionString.
 */
using System.Threading.Tasks;
using Assemble.Domain.Entities.Tenant;

namespace Assemble.Common.Data.Core.MultiTenant {
    public interface ITenantService<TTenant> where TTenant : AppTenant {
        TTenant GetTenant();
        Task<TTenant> GetTenantAsync();
        bool ClearTenantsCache();
    }
}
