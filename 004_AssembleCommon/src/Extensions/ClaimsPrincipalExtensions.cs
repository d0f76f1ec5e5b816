/*
 * Reads Assemble claims from a principal that is a ClaimsPrincipal or whose identity is a
 * ClaimsIdentity. Every reader goes through GetClaim. The numeric and boolean readers turn a
 * missing or unparsable claim into 0, false or a zero offset instead of throwing.
 */
using System;
using System.Globalization;
using System.Security.Claims;
using System.Security.Principal;
using Assemble.Common.Security;

namespace Assemble.Common.Extensions
{
    public static class ClaimsPrincipalExtensions
    {
        /// <summary>
        /// Value of the first claim of the type, or null; a null principal throws.
        /// </summary>
        public static string GetClaim(this IPrincipal principal, string claimType)
        {
            if (principal == null)
                throw new ArgumentNullException(nameof(principal));

            // A principal whose identity is not a ClaimsIdentity yields no claim, so the result is
            // null.
            var claim = principal is ClaimsPrincipal claimsPrincipal
                ? claimsPrincipal.FindFirst(claimType)
                : (principal.Identity as ClaimsIdentity)?.FindFirst(claimType);
            return claim?.Value;
        }

        public static int GetProfileId(this IPrincipal principal)
        {
            // TryParse leaves 0 on failure, so an absent profile claim reads the same as a profile
            // id of 0.
            int.TryParse(principal.GetClaim(AssembleClaimTypes.Profile.Id), out var profileId);
            return profileId;
        }

        public static bool IsAdministrator(this IPrincipal principal)
        {
            bool.TryParse(principal.GetClaim(AssembleClaimTypes.User.IsAdministrator), out var isAdministrator);
            return isAdministrator;
        }

        /// <summary>
        /// The current time shifted by the user's TimezoneOffset claim (minutes); UTC without it.
        /// </summary>
        public static DateTime UserLocalTime(this IPrincipal principal)
        {
            // Invariant culture parses "-300" or "330.5" the same on every machine; an offset of
            // -300 gives UTC minus five hours.
            double.TryParse(principal.GetClaim(AssembleClaimTypes.User.TimezoneOffset), NumberStyles.Float, CultureInfo.InvariantCulture, out var offset);
            return DateTime.UtcNow.AddMinutes(offset);
        }

        public static Articles.ClientInfo GetClientInfo(this IPrincipal principal)
        {
            // Each field is null when its claim is absent.
            return new Articles.ClientInfo
            {
                Address = principal.GetClaim(AssembleClaimTypes.ClientInfo.Address),
                Name = principal.GetClaim(AssembleClaimTypes.ClientInfo.Name),
                Version = principal.GetClaim(AssembleClaimTypes.ClientInfo.Version)
            };
        }
    }
}
