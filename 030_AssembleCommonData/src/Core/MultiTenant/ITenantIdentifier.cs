namespace Assemble.Common.Data.Core.MultiTenant {
    /// <summary>
    /// A tenant identifier is a String that is used to get the right <see cref="AppTenant"/> from any storage
    /// </summary>
    public interface ITenantIdentifier {
        /// <summary>
        /// How to obtain the identifier on runtime
        /// </summary>
        string GetIdentity();
    }
}
