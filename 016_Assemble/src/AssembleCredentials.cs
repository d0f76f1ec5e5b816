/*
 * Keeps a per-site OAuth refresh token in the Windows credential store. The store is keyed by site
 * URL, with the user's email as the username. Each Authorize variant loads the saved entries for
 * the site and picks the one whose username matches the email. It tries to turn that entry's
 * refresh token into a new bearer token, and falls back to an interactive login when the refresh
 * fails or yields no bearer token. Whatever refresh token comes back is saved again, so the next
 * call can refresh without prompting. Logout signs out at the identity provider first and only
 * then deletes the matching stored entry.
 */
using System;
using System.Linq;
using CredentialManagement;
using NLog;
using Assemble.Api.Auth;
using Assemble.Api;

namespace Assemble
{
    public class AssembleCredentials
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private static string _defaultAuthority = "auth";

        /// <summary>
        /// Builds an authenticator from the site's authority, client id and URL host, and returns
        /// only the bearer token, or null if no credential comes back.
        /// </summary>
        public static string GetBearerToken(SiteInfo site)
        {
            var domain = site.Url.Host;
            Logger.Info("GetBearerToken " + site.Authority + ", " + site.ClientId + ", " + domain);
            var authenticator = new OxygenAuthenticator(site.Authority, site.ClientId, domain);
            Logger.Info("Authorize");
            return Authorize(authenticator, site.Url.ToString(), site.EmailAddress)?.BearerToken;
        }



        /// <summary>
        /// Takes the authenticator as IAuthorize, unlike the public overloads that build one
        /// themselves, and has no autoLogin option, so it always falls back to an interactive
        /// login.
        /// </summary>
        protected static UserCredential Authorize(IAuthorize authHelper, string siteUrl, string emailAddress)
        {
            Logger.Info("Checking saved windows credentials for {0}", siteUrl);
            UserCredential userCredentials = null;
            using (var savedCredentials = new CredentialSet(siteUrl))
            {
                savedCredentials.Load();
              
                var storedCredentials = savedCredentials.SingleOrDefault(c => !string.IsNullOrEmpty(c.Username) && c.Username.Equals(emailAddress, StringComparison.InvariantCultureIgnoreCase));
                if (storedCredentials != null && !string.IsNullOrWhiteSpace(storedCredentials.Password))
                {
                    try
                    {
                        // Blocks the calling thread until the refresh finishes;
                        // GetAwaiter().GetResult() rethrows the task's own exception rather than
                        // an AggregateException.
                        userCredentials = authHelper.RefreshAsync(storedCredentials.Password).ConfigureAwait(false).GetAwaiter().GetResult();
                        userCredentials.Email = emailAddress;
                        userCredentials.SiteUri = new Uri(siteUrl);
                    }
                    catch (Exception)
                    {
                        // The exception is swallowed on purpose, so a stale or revoked refresh
                        // token falls through to the login below instead of failing the call.
                        Logger.Warn("Encountered an error trying to refresh token.  ");
                    }
                }

                // A null bearer token covers both a refresh that threw and one whose token
                // response was an error, because RefreshAsync then returns a credential with a
                // null access token.
                if (userCredentials?.BearerToken == null)
                {
                    userCredentials = authHelper.AuthorizeAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                }
                // The stored secret is the refresh token, not a password, and it is written under
                // the email the caller passed in.
                var credential = new Credential(emailAddress, userCredentials.RefreshToken, siteUrl);
                credential.Save();
                savedCredentials.Add(credential);
                return userCredentials;
            }
        }

        /// <summary>
        /// Blocking counterpart of LogoutAsync; it returns the same way whether or not a stored
        /// entry was found or deleted.
        /// </summary>
        public static void Logout(string authority, string clientId, string siteUrl, string emailAddress)
        {
            var domain = new Uri(siteUrl).Host;
            Logger.Info("Authenticator: " + authority + ", " + clientId + ", " + domain);
            var authenticator = new OxygenAuthenticator(authority, clientId, domain);
            // Provider sign-out runs before the local cleanup, so if it throws, the saved refresh
            // token is left in place.
            authenticator.LogoutAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            Logger.Info("Removing saved windows credentials for {0}", siteUrl);
            using (var savedCredentials = new CredentialSet(siteUrl))
            {
                savedCredentials.Load();
                if (savedCredentials.Count > 0)
                {
                    var storedCredentials = savedCredentials.SingleOrDefault(c => !string.IsNullOrEmpty(c.Username) && c.Username.Equals(emailAddress, StringComparison.InvariantCultureIgnoreCase));
                    if (storedCredentials != null)
                    {

                        try
                        {
                            storedCredentials.Delete();
                            return;
                        }
                        catch (Exception)
                        {
                            // A failed delete is only logged; the caller is not told.
                            Logger.Warn("Encountered an error trying to delete credential store.  ");
                            return;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns true on every path, including when the delete fails or no entry matches.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> LogoutAsync(string authority, string clientId, string siteUrl, string emailAddress)
        {
            var domain = new Uri(siteUrl).Host;
            Logger.Info("Authenticator: " + authority + ", " + clientId + ", " + domain);
            var authenticator = new OxygenAuthenticator(authority, clientId, domain);
            await authenticator.LogoutAsync().ConfigureAwait(false);
            Logger.Info("Removing saved windows credentials for {0}", siteUrl);
            using (var savedCredentials = new CredentialSet(siteUrl))
            {
                savedCredentials.Load();
                if (savedCredentials.Count > 0)
                {
                    var storedCredentials = savedCredentials.SingleOrDefault(c => !string.IsNullOrEmpty(c.Username) && c.Username.Equals(emailAddress, StringComparison.InvariantCultureIgnoreCase));
                    if (storedCredentials != null)
                    {

                        try
                        {
                            storedCredentials.Delete();
                            return true;
                        }
                        catch (Exception)
                        {
                            Logger.Warn("Encountered an error trying to delete credential store.  ");
                            return true;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Fetches the site's authority from a JSON endpoint whose body is a single JSON string;
        /// Site is concatenated as-is before "/api/v1/authority".
        /// </summary>
        public static async System.Threading.Tasks.Task<string> GetAuthority(string Site)
        {
            var client = new System.Net.Http.HttpClient();
            var url = Site + "/api/v1/authority";
            return Newtonsoft.Json.JsonConvert.DeserializeObject<string>(await (await client.GetAsync(url)).Content.ReadAsStringAsync());

        }



        public static string GetBaseDomain(string domainName)
        {
            var splitDomains = new System.Collections.Generic.List<string>(domainName.Split('.'));
            splitDomains.RemoveRange(0, 1);
            return string.Join(".", splitDomains);
        }

        /// <summary>
        /// Only DNS names are trimmed; IP addresses and other host types come back unchanged as
        /// uri.Host.
        /// </summary>
        public static string GetBaseDomain(Uri uri)
        {
            if (uri.HostNameType == System.UriHostNameType.Dns)
            {
                return GetBaseDomain(uri.DnsSafeHost);
            }
            return uri.Host;
        }


        /// <summary>
        /// Same refresh-then-login sequence as the protected overload, but it builds its own
        /// authenticator from the given authority and client id.
        /// </summary>
        public static UserCredential Authorize(string authority, string clientId, string siteUrl, string emailAddress, bool autoLogin = false)
        {
            UserCredential userCredentials = null;
            var domain = new Uri(siteUrl).Host;
            using (var savedCredentials = new CredentialSet(siteUrl))
            {
                Logger.Info("Authenticator: " + authority + ", " + clientId + ", " + domain);
                var authenticator = new OxygenAuthenticator(authority, clientId, domain);
                savedCredentials.Load();

                var storedCredentials = savedCredentials.SingleOrDefault(c => !string.IsNullOrEmpty(c.Username) && c.Username.Equals(emailAddress, StringComparison.InvariantCultureIgnoreCase));
                if (storedCredentials != null && !string.IsNullOrWhiteSpace(storedCredentials.Password))
                {
                    try
                    {
                        userCredentials = authenticator.RefreshAsync(storedCredentials.Password).ConfigureAwait(false).GetAwaiter().GetResult();
                        userCredentials.Email = emailAddress;
                        userCredentials.SiteUri = new Uri(siteUrl);
                    }
                    catch (Exception)
                    {
                        Logger.Warn("Encountered an error trying to refresh token.  ");
                    }
                }

                if (userCredentials?.BearerToken == null)
                {
                    // With autoLogin the caller wants a silent sign-in only, so it gets null
                    // instead of a login window when the refresh does not produce a token.
                    if (autoLogin)
                    {
                        return null;
                    }
                    userCredentials = authenticator.AuthorizeAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    // After an interactive login the email from the login result replaces the
                    // requested one, so the refresh token is stored under the account that
                    // actually signed in.
                    emailAddress = userCredentials.Email;
                }
                var credential = new Credential(emailAddress, userCredentials.RefreshToken, siteUrl);
                credential.Save();
                savedCredentials.Add(credential);
                return userCredentials;
            }
        }

        /// <summary>
        /// Asynchronous twin of the public Authorize, with the same lookup, fallback, autoLogin and
        /// storage rules, but it awaits instead of blocking.
        /// </summary>
        public static async System.Threading.Tasks.Task<UserCredential> AuthorizeAsync(string authority, string clientId, string siteUrl, string emailAddress, bool autoLogin = false)
        {
            UserCredential credentials = null;
            var domain = new Uri(siteUrl).Host;
            using (var savedCredentials = new CredentialSet(siteUrl))
            {
                Logger.Info("Authenticator: " + authority + ", " + clientId + ", " + domain);
                var authenticator = new OxygenAuthenticator(authority, clientId, domain);
                savedCredentials.Load();

                var storedCredentials = savedCredentials.SingleOrDefault(c => !string.IsNullOrEmpty(c.Username) && c.Username.Equals(emailAddress, StringComparison.InvariantCultureIgnoreCase));
                if (storedCredentials != null && !string.IsNullOrWhiteSpace(storedCredentials.Password))
                {
                    try
                    {
                        credentials = await authenticator.RefreshAsync(storedCredentials.Password).ConfigureAwait(false);
                        credentials.Email = emailAddress;
                        credentials.SiteUri = new Uri(siteUrl);
                    }
                    catch (Exception)
                    {
                        Logger.Warn("Encountered an error trying to refresh token.  ");
                    }
                }

                if (credentials?.BearerToken == null)
                {
                    if (autoLogin)
                    {
                        return null;
                    }
                    credentials = await authenticator.AuthorizeAsync().ConfigureAwait(false);
                    emailAddress = credentials.Email;
                }
                var credential = new Credential(emailAddress, credentials.RefreshToken, siteUrl);
                credential.Save();
                savedCredentials.Add(credential);
                return credentials;
            }
        }


    }
}
