using System.Collections.Generic;

namespace Assemble.Domain.Entities.Tenant
{
    public class AppTenant
    {
        public int Id { get; set; }
        public string Identifier => Site;
        
        //Site is the name of the overall instance in which the database is isolated, but includes version
        public string Site { get; set; }
        
        //Domain is the sql table in which the individual client data is isolated, which doesn't include the dotnet instance version
        public string Domain { get; set; }
        public string Name { get; set; } = TenantConstants.DefaultTenantName;
        
        public System.Lazy<string> LazyConnectionString { get; set; }
        /// <summary>
        /// The connection string is resolved on first access; reading it with no
        /// LazyConnectionString set throws.
        /// </summary>
        public string ConnectionString => LazyConnectionString.Value;

        public bool MultiTenantEnabled { get; set; }
        public List<string> AllowedOrigins { get; set; }

        /// <summary>
        /// A tenant with a null Domain counts as valid even when its connection string is the
        /// invalid placeholder.
        /// </summary>
        public bool IsValid =>
            ConnectionString != "Data Source=invalid;Initial Catalog=invalid;" || Domain == null;
    }
    
    public class TenantConstants
    {
        public const string DefaultTenantName = "unknown";
    }
}
