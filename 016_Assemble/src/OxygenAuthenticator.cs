/*
 * Implements IAuthorize on top of an OpenID Connect client. It provides an authorization-code
 * login shown in an embedded WinForms browser window and a logout done in a hidden browser. It
 * also provides a refresh-token exchange made directly against the token endpoint found through
 * discovery. The constructor configures one OidcClient, and every other method reuses its options,
 * so authority, client id, redirect URI and timeouts stay consistent. Login and refresh results
 * are both mapped to UserCredential.
 */
using Assemble.Api.Auth;
using Assemble.Api.Forms.WebView;
using Assemble.Common.Extensions;
using IdentityModel.Client;
using IdentityModel.OidcClient;
using System;
using System.Net.Http;
using NLog;
using System.Threading;
using System.Threading.Tasks;

namespace Assemble
{
    public class OxygenAuthenticator : IAuthorize
    {
        private readonly string _organizationDomain;
        private readonly OidcClient _oidcClient;
        static Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Used both as the login redirect and as the post-logout redirect.
        /// </summary>
        const string RedirectUri = "http://localhost/winforms.client";

        public OxygenAuthenticator(string authority, string clientId, string organizationDomain = null, string redirectUri = RedirectUri, params string[] scopes)
        {
            _organizationDomain = organizationDomain;
            // The default is a single string already holding space-separated scopes; any scopes
            // passed explicitly replace it entirely and are joined with spaces.
            if (scopes == null || scopes.Length == 0)
                scopes = new string[] { "openid tenant core_api.all offline_access" };

            var options = new OidcClientOptions
            {
                Authority = authority,
                ClientId = clientId,
                RedirectUri = redirectUri,
                PostLogoutRedirectUri = redirectUri,
                Scope = string.Join(" ", scopes),
                FilterClaims = false,
                Browser = new WinFormsEmbeddedBrowser("Authenticating ...", 1024, 768),
                Flow = OidcClientOptions.AuthenticationFlow.AuthorizationCode,
                ResponseMode = OidcClientOptions.AuthorizeResponseMode.Redirect
            };

            _oidcClient = new OidcClient(options);

        }

        public async Task LogoutAsync()
        {
            // Hidden display mode lets the end-session round trip run without showing a window.
            var request = new LogoutRequest { BrowserDisplayMode = IdentityModel.OidcClient.Browser.DisplayMode.Hidden };
            await _oidcClient.LogoutAsync(request);
        }
       
        public async Task<UserCredential> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default)
        {

            try
            {
                var options = _oidcClient.Options;
                // Discovery is fetched on each refresh, using the same handler, policy and timeout
                // as the OIDC client.
                var client = new DiscoveryClient(options.Authority, options.BackchannelHandler)
                {
                    Policy = options.Policy.Discovery,
                    Timeout = options.BackchannelTimeout
                };

                var disco = await client.GetAsync(cancellationToken).ConfigureAwait(false);
                if (disco.IsError)
                {
                    Logger.Error("Error loading discovery document: {errorType} - {error}", disco.ErrorType.ToString(), disco.Error);
                    // Exception-type discovery errors keep the underlying exception as the inner
                    // exception; other error types carry only the message.
                    if (disco.ErrorType == ResponseErrorType.Exception)
                    {
                        throw new InvalidOperationException("Error loading discovery document: " + disco.Error, disco.Exception);
                    }
                    throw new InvalidOperationException("Error loading discovery document: " + disco.Error);
                }

                var providerInformation = new ProviderInformation
                {
                    IssuerName = disco.Issuer,
                    KeySet = disco.KeySet,
                    AuthorizeEndpoint = disco.AuthorizeEndpoint,
                    TokenEndpoint = disco.TokenEndpoint,
                    EndSessionEndpoint = disco.EndSessionEndpoint,
                    UserInfoEndpoint = disco.UserInfoEndpoint,
                    TokenEndPointAuthenticationMethods = disco.TokenEndpointAuthenticationMethodsSupported
                };

                

                var backChannel = _oidcClient.Options.BackchannelHandler ?? new HttpClientHandler();

                // Without a client secret the client is treated as public and its id is posted in
                // the form body; with a secret, the configured authentication style is used.
                var tokenClient = string.IsNullOrWhiteSpace(_oidcClient.Options.ClientSecret)
                    ? new TokenClient(providerInformation.TokenEndpoint, _oidcClient.Options.ClientId, backChannel, AuthenticationStyle.PostValues)
                    : new TokenClient(providerInformation.TokenEndpoint, _oidcClient.Options.ClientId, _oidcClient.Options.ClientSecret, backChannel, _oidcClient.Options.TokenClientAuthenticationStyle);
                tokenClient.Timeout = _oidcClient.Options.BackchannelTimeout;
                var tokenResponse = await tokenClient.RequestRefreshTokenAsync(refreshToken, null, cancellationToken);

                // A token error is only logged, not thrown: the credential below then has a null
                // bearer token and an expiry of roughly now, since ExpiresIn is 0. Callers treat
                // that as a failed refresh.
                if (tokenResponse.IsError)
                {
                    Logger.Error(tokenResponse.ErrorDescription);
                }

                return new UserCredential
                {
                    BearerToken = tokenResponse.AccessToken,
                    RefreshToken = tokenResponse.RefreshToken,
                    ExpirationDateUtc = DateTime.UtcNow.AddSeconds(tokenResponse.ExpiresIn)
                };
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // Rethrows with the original stack after logging, so callers can catch it.
                throw;
            }



        }

        public async Task<UserCredential> AuthorizeAsync(CancellationToken taskCancellationToken = default(CancellationToken))
        {
            var request = new LoginRequest { BrowserDisplayMode = IdentityModel.OidcClient.Browser.DisplayMode.Visible };
            // The tenant hint is sent unless the domain is empty or "localhost"; for example
            // "a.example.com" sends tenant "tenant:a.example.com", and silent_login is "true" in
            // both branches.
            if (!string.IsNullOrWhiteSpace(_organizationDomain) && _organizationDomain != "localhost")
            {
                 request.FrontChannelExtraParameters = new { tenant = "tenant:" + _organizationDomain, silent_login = "true" };
            }
            else
            {
                request.FrontChannelExtraParameters = new { silent_login = "true" };
            }

            var authResult = await _oidcClient.LoginAsync(request);
            return GetCredentials(authResult);
        }

        private static UserCredential GetCredentials(LoginResult result)
        {
            // A failed login yields an empty credential whose null bearer token signals failure to
            // the callers.
            if (result.IsError)
            {
                return new UserCredential();
            }

            var domain = result.User.GetClaim("http://ixvilin.com/AssembleClaimTypes/Organization/Domain");
            var user = new UserCredential
            {
                BearerToken = result.AccessToken,
                RefreshToken = result.RefreshToken,
                Email = result.User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")?.Value,
                ExpirationDateUtc = result.AccessTokenExpiration.ToUniversalTime(),
                OrganizationName = result.User.FindFirst("http://ixvilin.com/AssembleClaimTypes/Organization/Name")?.Value,
                SiteUri = new Uri($"https://{domain}")
            };
            // The organization id is set only when its claim parses as an int; otherwise it keeps
            // its default value.
            if (int.TryParse(result.User.FindFirst("http://ixvilin.com/AssembleClaimTypes/Organization/Id")?.Value, out int orgId))
            {
                user.OrganizationId = orgId;
            }

            return user;
        }
    }
}
