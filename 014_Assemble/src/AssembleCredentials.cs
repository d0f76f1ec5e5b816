/*
 * Obtains OAuth bearer tokens for a site and keeps the refresh token in the saved Windows
 * credentials, one entry per site URL and email address, with the refresh token stored as the
 * password. Each authorize path first looks up the entry whose user name matches the email
 * case-insensitively and tries a silent refresh through OxygenAuthenticator. If that throws or
 * yields no bearer token, it falls back to interactive login in an embedded browser, then writes
 * the resulting refresh token back so the next call can refresh silently. Logout signs out at the
 * authority before deleting the saved entry. Small helpers fetch a site's authority, trim domains
 * and collect sign-in cookies.
 */
using Assemble.Api.Auth;
using Assemble.Api.Forms.WebView;
using Duende.IdentityModel.OidcClient.Browser;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Credential = KdSoft.CredentialManagement.Credential;

namespace Assemble
{
    public class AssembleCredentials
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static string _defaultAuthority = "auth";

        /// <summary>
        /// The site's host is passed as the organization domain, so the interactive login carries a
        /// tenant hint for that host; the result is null only when Authorize returns a credential
        /// without a bearer token, such as after a failed login.
        /// </summary>
        public static string GetBearerToken(Api.SiteInfo site)
        {
            var organizationDomain = site.Url.Host;
            Logger.Info("GetBearerToken " + site.Authority + ", " + site.ClientId + ", " + organizationDomain);
            var authenticator = new OxygenAuthenticator(site.Authority, site.ClientId, organizationDomain);
            Logger.Info("Authorize");
            var credentials = Authorize(authenticator, site.Url.ToString(), site.EmailAddress);
            return credentials?.BearerToken;
        }

        public static Dictionary<string, string> GetAuthCookies(string siteUrl)
        {
            var loginUrl = new Uri(new Uri(siteUrl), "/publisher-sign-in").ToString();
            var browserOptions = new BrowserOptions(loginUrl, "http://localhost/winforms.client");

            var browser = new WinFormsEmbeddedBrowser("Authenticating ...", 1024, 768);
            var result = browser.InvokeAsync(browserOptions).Result;

            return browser.GetAuthCookies();
        }

        /// <summary>
        /// Works against any IAuthorize, and SingleOrDefault throws if two saved entries for the
        /// site match the email, so duplicates must not be written under the same target.
        /// </summary>
        protected static UserCredential Authorize(IAuthorize authHelper, string siteUrl, string emailAddress)
        {
            Logger.Info("Checking saved windows credentials for {0}", siteUrl);
            UserCredential credentials = null;
            var current = Credential.Enumerate(siteUrl).SingleOrDefault(c => !string.IsNullOrEmpty(c.Username) && c.Username.Equals(emailAddress, StringComparison.InvariantCultureIgnoreCase));
            if (current != null && !string.IsNullOrWhiteSpace(current.Password))
            {
                try
                {
                    // A failed refresh is only logged, so control falls through to the interactive
                    // login below.
                    credentials = authHelper.RefreshAsync(current.Password).ConfigureAwait(false).GetAwaiter().GetResult();
                    credentials.Email = emailAddress;
                    credentials.SiteUri = new Uri(siteUrl);
                }
                catch (Exception ex)
                {
                    Logger.Warn("Encountered an error trying to refresh token.  ");
                }
            }
            // Covers both a refresh that threw, leaving credentials null, and one that returned no
            // bearer token.
            if (credentials?.BearerToken == null)
            {
                // Unlike the public overload, there is no autoLogin opt-out here and the saved
                // entry stays keyed by the caller's email, not the email returned by the login.
                credentials = authHelper.AuthorizeAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            }

            var credential = new Credential(siteUrl, emailAddress, credentials.RefreshToken);
            credential.Write();

            return credentials;
        }

        /// <summary>
        /// Signs out at the authority first; if that throws, the saved entry is left in place,
        /// while a failure to delete the entry is only logged.
        /// </summary>
        public static void Logout(string authority, string clientId, string siteUrl, string emailAddress)
        {
            var siteHost = new Uri(siteUrl).Host;
            Logger.Info("Authenticator: " + authority + ", " + clientId + ", " + siteHost);
            var authenticator = new OxygenAuthenticator(authority, clientId, siteHost);
            authenticator.LogoutAsync().ConfigureAwait(false).GetAwaiter().GetResult();

            Logger.Info("Removing saved windows credentials for {0}", siteUrl);
            var currentCredentials = Credential.Enumerate(siteUrl);
            if (currentCredentials.Length > 0)
            {
                var current = currentCredentials.SingleOrDefault(c => !string.IsNullOrEmpty(c.Username) && c.Username.Equals(emailAddress, StringComparison.InvariantCultureIgnoreCase));
                if (current != null)
                {
                    try
                    {
                        current.Delete();
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Encountered an error trying to delete credential store.  ");
                    }
                }
            }
        }
        /// <summary>
        /// Same steps as Logout but awaited; it returns true whenever it completes, and a failure
        /// in the authority logout surfaces as an exception instead.
        /// </summary>
        public static async Task<bool> LogoutAsync(string authority, string clientId, string siteUrl, string emailAddress)
        {
            var siteHost = new Uri(siteUrl).Host;
            Logger.Info("Authenticator: " + authority + ", " + clientId + ", " + siteHost);
            var authenticator = new OxygenAuthenticator(authority, clientId, siteHost);
            await authenticator.LogoutAsync().ConfigureAwait(false);

            Logger.Info("Removing saved windows credentials for {0}", siteUrl);
            var currentCredentials = Credential.Enumerate(siteUrl);
            if (currentCredentials.Length > 0)
            {
                var current = currentCredentials.SingleOrDefault(c => !string.IsNullOrEmpty(c.Username) && c.Username.Equals(emailAddress, StringComparison.InvariantCultureIgnoreCase));
                if (current != null)
                {
                    try
                    {
                        current.Delete();
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Encountered an error trying to delete credential store.  ");
                    }
                }
            }

            return true;
        }
        public static async Task<string> GetAuthority(string Site)
        {
            var client = new HttpClient();
            string url = AppendTrailingSlash(Site) + "api/v1/authority";

            var response = await client.GetAsync(url);

            string content = await response.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<string>(content);
        }

        /// <summary>
        /// Drops the first label: "app.example.com" gives "example.com", and a single label such as
        /// "localhost" gives an empty string.
        /// </summary>
        public static string GetBaseDomain(string domainName)
        {
            var parts = new List<string>(domainName.Split('.'));
            parts.RemoveRange(0, 1);

            return string.Join(".", parts);
        }

        public static string GetBaseDomain(Uri uri)
        {
            if (uri.HostNameType == UriHostNameType.Dns)
            {
                return GetBaseDomain(uri.DnsSafeHost);
            }
            else
            {
                return uri.Host;
            }
        }
        /// <summary>
        /// With autoLogin set, a missing or failed refresh returns null instead of opening the
        /// login browser, so startup can sign in silently without prompting.
        /// </summary>
        public static UserCredential Authorize(string authority, string clientId, string siteUrl, string emailAddress, bool autoLogin = false)
        {
            UserCredential credentials = null;
            var siteHost = new Uri(siteUrl).Host;
            var savedCredentials = Credential.Enumerate(siteUrl);
            Logger.Info("Authenticator: " + authority + ", " + clientId + ", " + siteHost);
            var authenticator = new OxygenAuthenticator(authority, clientId, siteHost);
            //Check for saved Refresh Token
            var current = savedCredentials.SingleOrDefault(c => !string.IsNullOrEmpty(c.Username) && c.Username.Equals(emailAddress, StringComparison.InvariantCultureIgnoreCase));
            if (current != null && !string.IsNullOrWhiteSpace(current.Password))
            {
                try
                {
                    credentials = authenticator.RefreshAsync(current.Password).ConfigureAwait(false).GetAwaiter().GetResult();
                    credentials.Email = emailAddress;
                    credentials.SiteUri = new Uri(siteUrl);
                }
                catch (Exception ex)
                {
                    Logger.Warn("Encountered an error trying to refresh token.  ");
                }
            }
            if (credentials?.BearerToken == null)
            {
                if(autoLogin)
                    return null;

                credentials = authenticator.AuthorizeAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                // After interactive login the account actually signed in may differ from the one
                // requested, so the saved entry is keyed by the email from the token claims.
                emailAddress = credentials.Email;
            }

            var credential = new Credential(siteUrl, emailAddress, credentials.RefreshToken);
            credential.Write();

            return credentials;
        }

        /// <summary>
        /// Awaited counterpart of Authorize with the same lookup, autoLogin rule and write-back of
        /// the refresh token.
        /// </summary>
        public static async Task<UserCredential> AuthorizeAsync(string authority, string clientId, string siteUrl, string emailAddress, bool autoLogin = false)
        {
            UserCredential credentials = null;
            var siteHost = new Uri(siteUrl).Host;
            var savedCredentials = Credential.Enumerate(siteUrl);
            Logger.Info("Authenticator: " + authority + ", " + clientId + ", " + siteHost);
            var authenticator = new OxygenAuthenticator(authority, clientId, siteHost);
            //Check for saved Refresh Token
            var current = savedCredentials.SingleOrDefault(c => !string.IsNullOrEmpty(c.Username) && c.Username.Equals(emailAddress, StringComparison.InvariantCultureIgnoreCase));
            if (current != null && !string.IsNullOrWhiteSpace(current.Password))
            {
                try
                {
                    credentials = await authenticator.RefreshAsync(current.Password).ConfigureAwait(false);
                    credentials.Email = emailAddress;
                    credentials.SiteUri = new Uri(siteUrl);
                }
                catch (Exception ex)
                {
                    Logger.Warn("Encountered an error trying to refresh token.  ");
                }
            }

            if (credentials?.BearerToken == null)
            {
                if (autoLogin)
                    return null;


                credentials = await authenticator.AuthorizeAsync().ConfigureAwait(false);
                emailAddress = credentials.Email;
            }

            var credential = new Credential(siteUrl, emailAddress, credentials.RefreshToken);
            credential.Write();

            return credentials;
        }

        /// <summary>
        /// Uses the caller's refresh token directly, neither reading nor writing saved credentials
        /// and never prompting; it returns null for a blank token, a failed refresh or a response
        /// without a bearer token.
        /// </summary>
        public static async Task<UserCredential> RefreshTokenAsync(string authority, string clientId, string siteUrl, string emailAddress, string refreshToken)
        {
            UserCredential credentials = null;
            var siteHost = new Uri(siteUrl).Host;
            var authenticator = new OxygenAuthenticator(authority, clientId, siteHost);
            if (!string.IsNullOrWhiteSpace(refreshToken))
            {
                try
                {
                    credentials = await authenticator.RefreshAsync(refreshToken).ConfigureAwait(false);
                    credentials.Email = emailAddress;
                    credentials.SiteUri = new Uri(siteUrl);
                }
                catch (Exception ex)
                {
                    Logger.Warn("Encountered an error trying to refresh token.  ");
                }
            }

            if (credentials?.BearerToken == null)
            {
                return null;
            }

            return credentials;
        }


        private static string AppendTrailingSlash(string url)
        {
            url += url.EndsWith("/") ? String.Empty : "/";

            return url;
        }
    }
}
