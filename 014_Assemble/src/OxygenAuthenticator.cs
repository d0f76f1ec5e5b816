/*
 * Implements IAuthorize on top of Duende OidcClient, configured for one authority and client id
 * with a loopback redirect and an embedded WinForms browser for user interaction. AuthorizeAsync
 * runs the interactive login and maps the identity result and its organization claims into a
 * UserCredential. RefreshAsync exchanges a refresh token at the token endpoint found through the
 * authority's discovery document. LogoutAsync ends the session through a hidden browser.
 */
using Assemble.Api.Auth;
using Assemble.Api.Forms.WebView;
using Assemble.Common.Extensions;
using Duende.IdentityModel.Client;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using NLog;
using System;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Assemble
{
    public class OxygenAuthenticator : IAuthorize
    {
        /// <summary>
        /// Used only by AuthorizeAsync to decide whether to send a tenant hint.
        /// </summary>
        private readonly string _organizationDomain;
        private static Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly OidcClient _oidcClient;
        /// <summary>
        /// Serves as both the login redirect and the post-logout redirect.
        /// </summary>
        private const string RedirectUri = "http://localhost/winforms.client";

        public OxygenAuthenticator(string authority, string clientId, string organizationDomain = null, string redirectUri = RedirectUri, params string[] scopes)
        {
            _organizationDomain = organizationDomain;
            // The scopes are joined with spaces, so the default single entry and separate entries
            // such as ("openid", "email") both end up as one space-separated scope string.
            if (scopes == null || scopes.Length == 0)
            {
                scopes = new[] { "openid tenant core_api.all offline_access" };
            }

            var options = new OidcClientOptions
            {
                Authority = authority,
                ClientId = clientId,
                RedirectUri = redirectUri,
                PostLogoutRedirectUri = redirectUri,
                Scope = string.Join(" ", scopes),
                FilterClaims = false,
                Browser = new WinFormsEmbeddedBrowser("Authenticating ...", 1024, 768)
            };

            _oidcClient = new OidcClient(options);
        }

        public async Task LogoutAsync()
        {
            var logoutRequest = new LogoutRequest
            {
                BrowserDisplayMode = DisplayMode.Hidden,
            };
                await _oidcClient.LogoutAsync(logoutRequest);
        }

        /// <summary>
        /// Performs discovery and the refresh request itself, reusing the client options'
        /// backchannel handler, timeout and discovery policy; the client secret is sent only when
        /// it is not blank, and any failure is logged and rethrown, which AssembleCredentials
        /// catches and treats as a cue to log in again.
        /// </summary>
        public async Task<UserCredential> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default(CancellationToken))
        {
            var options = this._oidcClient.Options;
            var client = new HttpClient(options.BackchannelHandler ?? new HttpClientHandler())
            {
                Timeout = options.BackchannelTimeout
            };
            try
            {
                var discoveryResponse = await client.GetDiscoveryDocumentAsync(new DiscoveryDocumentRequest
                {
                    Address = options.Authority,
                    Policy = options.Policy.Discovery
                }, cancellationToken);

                if (!discoveryResponse.IsError)
                {
                    var tokenResponse = await client.RequestRefreshTokenAsync(new RefreshTokenRequest
                    {
                        Address = discoveryResponse.TokenEndpoint,
                        ClientId = options.ClientId,
                        RefreshToken = refreshToken,
                        ClientSecret = string.IsNullOrWhiteSpace(options.ClientSecret) ? null : options.ClientSecret,
                        ClientCredentialStyle = options.TokenClientCredentialStyle
                    }, cancellationToken);
                    if (!tokenResponse.IsError)
                    {
                        return new UserCredential
                        {
                            BearerToken = tokenResponse.AccessToken,
                            RefreshToken = string.IsNullOrWhiteSpace(tokenResponse.RefreshToken) ? refreshToken : tokenResponse.RefreshToken,
                            ExpirationDateUtc = DateTime.UtcNow.AddSeconds(tokenResponse.ExpiresIn)
                        };
                    }
                    else
                    {
                        Logger.Error(tokenResponse.Exception, "Refresh token request failed: {error} {description}", tokenResponse.Error, tokenResponse.ErrorDescription);
                        throw new InvalidOperationException($"Refresh token request failed: {tokenResponse.ErrorDescription ?? tokenResponse.Error}", tokenResponse.Exception);
                    }
                }
                else
                {
                    Logger.Error(discoveryResponse.Exception, "Error loading discovery document: {error}", discoveryResponse.Error);
                    throw new InvalidOperationException("Error loading discovery document: " + discoveryResponse.Error, discoveryResponse.Exception);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                throw;
            }
            finally
            {
                client.Dispose();
            }
        }

        /// <summary>
        /// Always sends is_remote, and adds acr_values "tenant:" plus the organization domain, for
        /// example "tenant:acme.example.com", unless the domain is blank or "localhost".
        /// </summary>
        public async Task<UserCredential> AuthorizeAsync(CancellationToken taskCancellationToken = default(CancellationToken))
        {
            var request = new LoginRequest
            {
                BrowserDisplayMode = DisplayMode.Visible
            };

            if (!string.IsNullOrWhiteSpace(_organizationDomain)
                && _organizationDomain != "localhost")
            {
                request.FrontChannelExtraParameters = new Parameters
                {
                    { "acr_values", "tenant:" + _organizationDomain  }
                    ,{ "is_remote", "true"  }
                }
            ;
            }
            else
            {
                request.FrontChannelExtraParameters = new Parameters
                {
                    { "is_remote", "true"  }
                }
            ;

            }

            var result = await _oidcClient.LoginAsync(request);

            return GetCredentials(result);
        }

        /// <summary>
        /// An error result yields an empty credential whose bearer token is null, which callers
        /// treat as a failed login.
        /// </summary>
        private static UserCredential GetCredentials(LoginResult result)
        {
            if (result.IsError)
                return new UserCredential();

            var organizationDomain = result.User.GetClaim("http://ixvilin.com/AssembleClaimTypes/Organization/Domain");
                var credential = new UserCredential
                {
                    BearerToken = result.AccessToken,
                    RefreshToken = result.RefreshToken,
                    Email = result.User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")?.Value,
                    ExpirationDateUtc = result.AccessTokenExpiration.UtcDateTime,
                    OrganizationName = result.User.FindFirst("http://ixvilin.com/AssembleClaimTypes/Organization/Name")?.Value,
                    SiteUri = new Uri("https://" + organizationDomain)
                };
                // OrganizationId keeps its default unless the claim is present and parses as an
                // integer.
                if (int.TryParse(result.User.FindFirst("http://ixvilin.com/AssembleClaimTypes/Organization/Id")?.Value, out var organizationId))
                {
                    credential.OrganizationId = organizationId;
                }

                return credential;
        }
    }
}
