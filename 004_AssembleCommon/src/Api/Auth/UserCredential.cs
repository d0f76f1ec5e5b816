/*
 * Holds what a sign-in yields for one user: the site address, bearer and refresh tokens, email,
 * expiry in UTC, and organization id and name.
 */
using System;

namespace Assemble.Api.Auth
{
    public class UserCredential
    {
        public UserCredential()
        {
        }

        /// <summary>
        /// Sets only the email and the bearer token; SiteUri and the other properties keep their
        /// defaults.
        /// </summary>
        public UserCredential(string email, string bearerToken)
        {
            Email = email;
            BearerToken = bearerToken;
        }

        public Uri SiteUri { get; set; }
        public string BearerToken { get; set; }
        public string RefreshToken { get; set; }
        public string Email { get; set; }
        public DateTime ExpirationDateUtc { get; set; }
        public int OrganizationId { get; set; }
        public string OrganizationName { get; set; }
    }
}
