namespace Assemble.Common.Data.Core.MultiTenant {
    /// <summary>
    /// This interface handles the way a tenant is identified in HTTP request
    /// </summary>
    public interface ITenantIdentificationStrategy {
        /// <summary>
        /// How to get that tenant identifier from the HTTP request
        /// </summary>
        string GetRequestIdentifier();

        /// <summary>
        /// Notifies on the required identifier, used to notify exceptions
        /// </summary>
        string GetIdentifierName();
    }
}
