/*
 * Signs a user in by driving a SimpleBrowser session through the site's logon form and turning the
 * resulting Bearer cookie into a UserCredential. The constructors choose the logon page: the
 * app-name overloads use accounts/appLogon, and the obsolete ones use accounts/icelogon.
 * AuthorizeAsync navigates, fills Email and Password, and submits. It then checks for a web error,
 * the SetBearerCredentials marker and the cookie in that order, throwing a TokenResponseException
 * at the first failure. Browser events go to NLog at Trace level only while the flow runs. Refresh
 * and logout throw NotSupportedException.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Api.Auth;
using Assemble.Kraken;
using Assemble.Kraken.Common.WebApi;
using Assemble.Kraken.Json;
using NLog;
using SimpleBrowser;
using Assemble.Common.Extensions;

namespace Assemble.Api.Auth.SimpleBrowser
{
	public class SimpleBrowserAuthenticator : IAuthorize
	{
		private static readonly NLog.Logger Logger = NLog.LogManager.GetLogger("SimpleBrowserAuthenticator");

		private readonly Uri _siteUri;
		private readonly string _email;
		private readonly string _password;
		private readonly string _appName;
		/// <summary>
		/// True only from the obsolete constructors, which leave _appName null.
		/// </summary>
		private readonly bool _useIceLogon;

		public SimpleBrowserAuthenticator(string siteUrl, string email, string password, string appName) :
			this(new Uri(siteUrl), email, password, appName)
		{
		}

		public SimpleBrowserAuthenticator(Uri siteUri, string email, string password, string appName)
		{
			_siteUri = siteUri;
			_email = email;
			_password = password;
			_appName = appName;
			_useIceLogon = false;
		}

		[Obsolete("Please authenticate with an app name")]
		public SimpleBrowserAuthenticator(string siteUri, string email, string password) : this(new Uri(siteUri), email, password)
		{
		}

		[Obsolete("Please authenticate with an app name")]
		public SimpleBrowserAuthenticator(Uri siteUri, string email, string password)
		{
			_siteUri = siteUri;
			_email = email;
			_password = password;
			_useIceLogon = true;
		}

		public Task<UserCredential> AuthorizeAsync(CancellationToken taskCancellationToken = default)
		{

			var logonUri = new Uri(_siteUri, "accounts/icelogon"); // Default to using the Ice login
			if (!_useIceLogon)
			{
				logonUri = new Uri(_siteUri, $"accounts/appLogon?appName={_appName}");
			}

			// The whole synchronous browser flow is a delegate handed to
			// ThreadExtensions.RunAsThread, and its task is returned.
			return ThreadExtensions.RunAsThread(() =>
			{
				// 300000 ms is five minutes.
				var browser = new Browser { Timeout = 300000 }; //Increased Timeout limit to allow for two factor auth.
				browser.RequestLogged += OnBrowserRequestLogged;
				browser.MessageLogged += OnBrowserMessageLogged;

				try
				{
					browser.Navigate(logonUri);
					// A failed load shows up in LastWebException rather than as a thrown
					// exception, so it is checked after each navigation.
					if (browser.LastWebException != null)
					{
						browser.Log($"There was an error loading the page: {browser.LastWebException.Message}");
						throw new TokenResponseException(new TokenErrorResponse { Error = "invalid_request", ErrorDescription = $"Could not begin authentication flow.\n {browser.LastWebException}" });
					}

					browser.Find("Email").Value = _email;
					browser.Find("Password").Value = _password;
					var submit = browser.Find(ElementType.Button, "type", "submit");
					submit.Click();

					if (browser.LastWebException != null)
					{
						browser.Log($"There was an error loading the page: {browser.LastWebException.Message}");
						throw new TokenResponseException(new TokenErrorResponse { Error = "invalid_client", ErrorDescription = $"Could not authenticate user.\n {browser.LastWebException}" });
					}

					// The page after submit must contain this script call. Its presence is taken
					// as a successful sign-in before the cookie is read.
					if (!browser.ContainsText(@"window.external.SetBearerCredentials('"))
					{
						browser.Log("Could not locate 'window.external.SetBearerCredentials'");
						throw new TokenResponseException(new TokenErrorResponse { Error = "invalid_client", ErrorDescription = "Could not authenticate user." });
					}

					// The cookie is looked up for the site root, not the logon URI. Its Expires
					// value, which is DateTime.MinValue for a session cookie, becomes
					// ExpirationDateUtc.
					Cookie bearerCookie = browser.Cookies.GetCookies(_siteUri)["Bearer"];
					if (bearerCookie == null)
					{
						browser.Log("Unable to retrieve bearer token from cookies.");
						throw new TokenResponseException(new TokenErrorResponse { Error = "invalid_client", ErrorDescription = "Unable to retrieve bearer token from cookies." });
					}

					var credentials = new UserCredential
						  {
							  SiteUri = _siteUri,
							  BearerToken = bearerCookie.Value,
							  Email = _email,
							  ExpirationDateUtc = bearerCookie.Expires
						  };

					var orgIdResult = browser.Find("OrganizationId");
					// When this element is absent, both organization fields stay unset.
					if (orgIdResult.Exists)
					{
						// Convert.ToInt32 throws FormatException on non-numeric text.
						credentials.OrganizationId = Convert.ToInt32(orgIdResult.Value);
						credentials.OrganizationName = browser.Find("OrganizationName").Value;
					}

					return credentials;
				}
				finally
				{
					// Runs on success and on throw, so the static handlers stop receiving events
					// from this browser.
					browser.RequestLogged -= OnBrowserRequestLogged;
					browser.MessageLogged -= OnBrowserMessageLogged;
				}
			});
		}

		public Task<UserCredential> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default)
		{
			throw new NotSupportedException();
		}

		public Task LogoutAsync()
		{
			throw new NotSupportedException();
		}

		private static void OnBrowserMessageLogged(Browser browser, string log)
		{
			//This guards against us logging passwords entered for authorization (should any passwords appear in the logged messages).
			if (log?.ToLower().Contains("password") ?? true) { return; }

			Logger.Trace(log);
		}

		private static void OnBrowserRequestLogged(Browser browser, HttpRequestLog req)
		{
			// Only the method, URL and status code are written.
			var log = $"Browser Request: {req.Method} : {req.Url}, Response code: {req.ResponseCode}";
			Logger.Trace(log);
		}
	}
}
