/*
 * Short plain-string claim type names for access, refresh and expiry tokens, user identity and
 * scope. Also a token kind enum and one proxy header name.
 */
namespace Assemble.Common.Core.Security
{
    public static class ForgeClaimTypes
    {
        public const string AccessToken = "forge_access_token";
        public const string RefreshToken = "forge_refresh_token";
        public const string ExpiresAt = "forge_expires_at";
        public const string OxygenEmail = "forge_email";
        public const string OxygenId = "forge_user_id";
        public const string PersistedGrantKey = "grant_key";
        public const string Scope = "forge_token_scope";
    }

    /// <summary>
    /// Implicit values are 0 and 1, and reordering the members changes them.
    /// </summary>
    public enum ForgeTokenType
    {
        TwoLegged,
        ThreeLegged,
    }

    public static class ForgeHeaders
    {
        public const string ProxyForgeClaims = "x-proxy-forge-claims";
    }
}
