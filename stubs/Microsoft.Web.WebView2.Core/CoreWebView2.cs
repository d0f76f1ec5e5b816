// A stand-in for Microsoft.Web.WebView2.Core (WebView2 runs only on Windows), written from the callers (028): a
// browser core without rendering that navigates over HTTP, follows redirects, raises the request and navigation
// events on the thread that created it (one step per posted message) and keeps the cookies of every response.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
	public enum CoreWebView2WebResourceContext { All, Document, Stylesheet, Image, Media, Font, Script, XmlHttpRequest, Fetch, TextTrack, EventSource, Websocket, Manifest, SignedExchange, Ping, CspViolationReport, Other }

	public enum CoreWebView2WebErrorStatus { Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors, CertificateRevoked, CertificateIsInvalid, ServerUnreachable, Timeout, ErrorHttpInvalidServerResponse, ConnectionAborted, ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved, OperationCanceled, RedirectFailed, UnexpectedError }

	public class CoreWebView2EnvironmentOptions
	{
	}

	public class CoreWebView2Environment
	{
		public string BrowserExecutableFolder { get; private set; }
		public string UserDataFolder { get; private set; }

		/// <summary>
		/// Never looks for an installed runtime and ignores the options, so it cannot fail the way
		/// WebView2's CreateAsync does when the runtime is missing.
		/// </summary>
		public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null) =>
			Task.FromResult(new CoreWebView2Environment { BrowserExecutableFolder = browserExecutableFolder, UserDataFolder = userDataFolder });
	}

	public class CoreWebView2WebResourceRequest
	{
		internal CoreWebView2WebResourceRequest(string uri) { Uri = uri; }
		public string Uri { get; }
		/// <summary>
		/// Always GET, unlike WebView2, which reports the method the request actually used.
		/// </summary>
		public string Method => "GET";
	}

	public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
	{
		internal CoreWebView2WebResourceRequestedEventArgs(string uri) { Request = new CoreWebView2WebResourceRequest(uri); }
		public CoreWebView2WebResourceRequest Request { get; }
	}

	public class CoreWebView2NavigationCompletedEventArgs : EventArgs
	{
		public bool IsSuccess { get; internal set; }
		public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
		public int HttpStatusCode { get; internal set; }
	}

	public class CoreWebView2DOMContentLoadedEventArgs : EventArgs
	{
	}

	public class CoreWebView2ProcessFailedEventArgs : EventArgs
	{
		public int ExitCode { get; internal set; }
		public string ProcessDescription { get; internal set; }
	}

	public class CoreWebView2Cookie
	{
		internal CoreWebView2Cookie(Cookie cookie) { Name = cookie.Name; Value = cookie.Value; Domain = cookie.Domain; Path = cookie.Path; }
		public string Name { get; }
		public string Value { get; }
		public string Domain { get; }
		public string Path { get; }
	}

	public class CoreWebView2CookieManager
	{
		internal CookieContainer Cookies { get; } = new CookieContainer();

		/// <summary>
		/// A null or empty uri throws here, where WebView2 returns every cookie of the profile;
		/// only cookies set by responses this core fetched are held.
		/// </summary>
		public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri) =>
			Task.FromResult(Cookies.GetCookies(new Uri(uri)).Cast<Cookie>().Select(c => new CoreWebView2Cookie(c)).ToList());
	}

	public class CoreWebView2
	{
		private readonly SynchronizationContext _context;
		private readonly List<Regex> _filters = new List<Regex>();
		private int _navigation;

		internal CoreWebView2(SynchronizationContext context)
		{
			_context = context ?? new SynchronizationContext();
		}

		public CoreWebView2CookieManager CookieManager { get; } = new CoreWebView2CookieManager();
		public string Source { get; private set; } = "about:blank";

		public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
		public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
		/// <summary>
		/// Never raised in this stub.
		/// </summary>
		public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
		public event EventHandler<CoreWebView2DOMContentLoadedEventArgs> DOMContentLoaded;

		/// <summary>There is no script engine here, so the object is never called.</summary>
		public void AddHostObjectToScript(string name, object rawObject)
		{
		}

		/// <summary>'*' matches any run of characters; the match is case-sensitive.</summary>
		public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) =>
			_filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$", RegexOptions.Singleline));

		public void Navigate(string uri)
		{
			var navigation = ++_navigation;
			_context.Post(_ => Request(new Uri(uri), navigation, 0), null);
		}

		private void Request(Uri uri, int navigation, int redirects)
		{
			if (navigation != _navigation) return;
			Source = uri.AbsoluteUri;
			// Only the navigated document and each redirect hop are checked against the filters,
			// never subresources, and the resource context given with each filter is ignored.
			if (_filters.Any(f => f.IsMatch(Source)))
				WebResourceRequested?.Invoke(this, new CoreWebView2WebResourceRequestedEventArgs(Source));
			_context.Post(_ => Fetch(uri, navigation, redirects), null);
		}

		private void Fetch(Uri uri, int navigation, int redirects)
		{
			if (navigation != _navigation) return;
			var args = new CoreWebView2NavigationCompletedEventArgs();
			try
			{
				// The request blocks the context's thread and its body is never read, so
				// DOMContentLoaded below follows no parsing of a page.
				var request = (HttpWebRequest)WebRequest.Create(uri);
				request.AllowAutoRedirect = false;
				request.CookieContainer = CookieManager.Cookies;
				using (var response = (HttpWebResponse)request.GetResponse())
				{
					var location = response.Headers[HttpResponseHeader.Location];
					args.HttpStatusCode = (int)response.StatusCode;
					if (args.HttpStatusCode >= 300 && location != null)
					{
						if (redirects >= 20) throw new WebException("Too many redirects", WebExceptionStatus.ProtocolError);
						_context.Post(_ => Request(new Uri(uri, location), navigation, redirects + 1), null);
						return;
					}
					args.IsSuccess = true;
				}
			}
			catch (WebException ex)
			{
				args.HttpStatusCode = (int?)(ex.Response as HttpWebResponse)?.StatusCode ?? 0;
				args.WebErrorStatus = ex.Status == WebExceptionStatus.ConnectFailure ? CoreWebView2WebErrorStatus.CannotConnect
					: ex.Status == WebExceptionStatus.NameResolutionFailure ? CoreWebView2WebErrorStatus.HostNameNotResolved
					: ex.Status == WebExceptionStatus.Timeout ? CoreWebView2WebErrorStatus.Timeout
					: ex.Status == WebExceptionStatus.ProtocolError && args.HttpStatusCode == 0 ? CoreWebView2WebErrorStatus.RedirectFailed
					: ex.Status == WebExceptionStatus.ProtocolError ? CoreWebView2WebErrorStatus.Unknown
					: CoreWebView2WebErrorStatus.ConnectionAborted;
			}
			if (args.IsSuccess) _context.Post(_ => { if (navigation == _navigation) DOMContentLoaded?.Invoke(this, new CoreWebView2DOMContentLoadedEventArgs()); }, null);
			_context.Post(_ => { if (navigation == _navigation) NavigationCompleted?.Invoke(this, args); }, null);
		}
	}
}
