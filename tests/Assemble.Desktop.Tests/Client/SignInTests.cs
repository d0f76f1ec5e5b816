/*
 * Exercises the client's sign-in paths against a local SignInSite server. The paths covered are
 * the SimpleBrowser authenticator filling the login form, reading the authority and auth cookies
 * from the site, and the full sign-in. In the full sign-in a refresh token is kept in the
 * credential store, a later automatic sign-in rotates it, and logout deletes it. Each test points
 * the credential store at its own temp file.
 */
using System;
using System.IO;
using System.Linq;
using Assemble.Api.Auth.SimpleBrowser;
using Assemble.Kraken.Common.WebApi;
using KdSoft.CredentialManagement;
using Xunit;

namespace Assemble.Desktop.Tests.Client
{
    [Collection("SignInWindow")]
    public class SignInTests : IDisposable
    {
        private readonly SignInSite.Server _site = new SignInSite.Server();

        public SignInTests()
        {
            XDisplay.Ensure();
            // A new store file per test keeps stored refresh tokens from leaking between tests;
            // Dispose deletes the file.
            Credential.StoreFile = Path.Combine(Path.GetTempPath(), "asm-credentials-" + Guid.NewGuid().ToString("N") + ".xml");
        }

        public void Dispose()
        {
            _site.Dispose();
            File.Delete(Credential.StoreFile);
        }

        [Fact]
        public void SimpleBrowserAuthenticator_FillsAndSubmitsTheLoginForm()
        {
#pragma warning disable CS0618
            // CS0618 is the warning for members marked Obsolete; it is suppressed only around this
            // use of the authenticator.
            var credential = new SimpleBrowserAuthenticator(_site.BaseUrl, "me@company.example", "secret").AuthorizeAsync().Result;
#pragma warning restore CS0618

            Assert.StartsWith("bearer-", credential.BearerToken);
            Assert.True(credential.ExpirationDateUtc > DateTime.UtcNow);
            Assert.Equal((1, "Local Site", "me@company.example"), (credential.OrganizationId, credential.OrganizationName, credential.Email));

            // Appending "missing/" to the base URL points the authenticator at a page it cannot
            // use. Through Wait the failure arrives wrapped in an AggregateException whose inner
            // TokenResponseException carries "invalid_request".
            var missingPage = new SimpleBrowserAuthenticator(_site.BaseUrl + "missing/", "me@company.example", "secret", "Publisher").AuthorizeAsync();
            var error = Assert.IsType<TokenResponseException>(Assert.Throws<AggregateException>(() => missingPage.Wait()).InnerException);
            Assert.Equal("invalid_request", error.Error.Error);
        }

        [Fact]
        public void GetAuthorityAndGetAuthCookies_ReadTheSite()
        {
            Assert.Equal(_site.Authority, AssembleCredentials.GetAuthority(_site.BaseUrl.TrimEnd('/')).Result);

            var cookies = AssembleCredentials.GetAuthCookies(_site.BaseUrl);

            Assert.StartsWith("asm.is.svc", cookies.Keys.Single());
        }

        [Fact]
        public void SignIn_StoresTheRefreshToken_NextSignInRefreshesIt_LogoutDeletesIt()
        {
            const string email = "me@company.example";
            // Reads the password field of the one credential stored for this email under the
            // site's base URL; the assertions below compare it with the refresh token.
            string Stored() => Credential.Enumerate(_site.BaseUrl).Single(c => c.Username == email).Password;

            // Without autoLogin; the stored token is then checked against the returned refresh
            // token.
            var signedIn = AssembleCredentials.AuthorizeAsync(_site.Authority, "batch-publisher", _site.BaseUrl, email).Result;

            Assert.StartsWith("access-", signedIn.BearerToken);
            Assert.Equal((email, 1, "Local Site"), (signedIn.Email, signedIn.OrganizationId, signedIn.OrganizationName));
            Assert.Equal(signedIn.RefreshToken, Stored());

            // autoLogin opens no window: a credential back means the stored refresh token was used.
            var refreshed = AssembleCredentials.AuthorizeAsync(_site.Authority, "batch-publisher", _site.BaseUrl, email, autoLogin: true).Result;

            // Refreshing rotates the token: the new one differs from the first and replaces it in
            // the store.
            Assert.NotEqual(signedIn.RefreshToken, refreshed.RefreshToken);
            Assert.Equal(refreshed.RefreshToken, Stored());

            Assert.True(AssembleCredentials.LogoutAsync(_site.Authority, "batch-publisher", _site.BaseUrl, email).Result);
            Assert.Empty(Credential.Enumerate(_site.BaseUrl));
            // With nothing stored, autoLogin gives a null credential.
            Assert.Null(AssembleCredentials.AuthorizeAsync(_site.Authority, "batch-publisher", _site.BaseUrl, email, autoLogin: true).Result);
        }
    }
}
