/*
 * Shows a sign-in page in a WinForms window that hosts a WebView2 control and turns what the page
 * does into an OIDC BrowserResult. InvokeAsync builds the form and control inside
 * ThreadExtensions.RunAsStaThread and hands them to SetWebView2PropertiesAndEvents, which creates
 * the WebView2 environment and attaches event handlers. The handlers write the outcome into the
 * shared BrowserResult and call Application.ExitThread, which ends the message loop started by
 * Application.Run so InvokeAsync can return. The isLoggingOut flag links the request and
 * navigation handlers, and auth cookies found after a navigation are kept for GetAuthCookies.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Assemble.Common.Extensions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Duende.IdentityModel.OidcClient.Browser;

namespace Assemble.Api.Forms.WebView
{
    public class WinFormsEmbeddedBrowser : IBrowser
    {
        /// <summary>
        /// Invoked once per InvokeAsync call, and the form it returns is disposed when that call
        /// ends.
        /// </summary>
        private readonly Func<Form> _formFactory;
        /// <summary>
        /// Set when a filtered request does not start with EndUrl, such as a logout URL, so that
        /// the next successful navigation closes the window as a completed logout.
        /// </summary>
        private bool isLoggingOut = false;
        /// <summary>
        /// Stays null until a navigation finds at least one matching cookie, and keeps its value
        /// across calls.
        /// </summary>
        private Dictionary<string, string> _authCookies;

        public WinFormsEmbeddedBrowser(Func<Form> formFactory)
        {
            _formFactory = formFactory;
        }

        public WinFormsEmbeddedBrowser(string title = "Authenticating ...", int width = 1024, int height = 768) : this(() => new Form
        {
            Name = "WebAuthentication",
            Text = title,
            Width = width,
            Height = height,
            Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("Assemble.Api.Forms.Images.Autodesk.ico"))
        })
        {
        }



        private async Task SetWebView2PropertiesAndEvents(Form form, WebView2 webView, BrowserOptions options, BrowserResult browserResult)
        {
            form.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)webView).BeginInit();

            webView.Dock = DockStyle.Fill;
            // The user data folder sits under roaming AppData, so the WebView2 profile and its
            // cookies persist between runs.
            string webView2Folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Assemble_WebView2";
            CoreWebView2Environment webViewEnvironment = await CoreWebView2Environment.CreateAsync(null, webView2Folder);
            Task result = webView.EnsureCoreWebView2Async(webViewEnvironment);
            // Windows messages are pumped until initialization finishes, because CoreWebView2 is
            // null before then and every line below uses it.
            while (!result.IsCompleted)
            {
                Application.DoEvents();
            }

            webView.Source = new Uri(options.StartUrl, UriKind.Absolute);
            webView.CoreWebView2.AddWebResourceRequestedFilter("*" + options.EndUrl + "*", CoreWebView2WebResourceContext.All);
            webView.CoreWebView2.AddWebResourceRequestedFilter("*account/logout*", CoreWebView2WebResourceContext.All);
            webView.CoreWebView2.AddWebResourceRequestedFilter("*Account/Logout*", CoreWebView2WebResourceContext.All);

            webView.CoreWebView2.WebResourceRequested += (o, e) =>
            {
                Console.WriteLine("Just Checking URL " + e.Request.Uri);
                // A URL that contains EndUrl but does not begin with it falls to the else branch,
                // just like a logout URL.
                if (e.Request.Uri.StartsWith(options.EndUrl))
                {
                    browserResult.ResultType = BrowserResultType.Success;
                    browserResult.Response = e.Request.Uri;
                    // Response holds the full callback URL, including its query string.
                    Application.ExitThread();
                }
                else
                {
                    isLoggingOut = true;
                }
            };

            webView.CoreWebView2.NavigationCompleted += async (o, e) =>
            {
                if (e.IsSuccess)
                {
                    // Execution continues after this ExitThread, so the cookie capture below still
                    // runs.
                    if (isLoggingOut)
                    {
                        isLoggingOut = false;
                        browserResult.ResultType = BrowserResultType.Success;
                        Application.ExitThread();
                    }
                    // A successful navigation that yields any asm.is.svc cookie for StartUrl ends
                    // the window as Success without setting Response.
                    var authCookies = await CaptureAuthCookiesAfterLogin(webView, options.StartUrl);
                    if (authCookies.Count > 0)
                    {
                        _authCookies = authCookies;
                        browserResult.ResultType = BrowserResultType.Success;
                        Application.ExitThread();
                    }

                }
                else
                {
                    browserResult.ResultType = BrowserResultType.HttpError;
                    // For example, "ConnectionAborted" becomes " Connection Aborted", including
                    // the leading space.
                    browserResult.Error = System.Text.RegularExpressions.Regex.Replace(e.WebErrorStatus.ToString(), "([A-Z])([a-z]*)", " $1$2"); // Break PascalCase into space-separated words
                    Application.ExitThread();
                }
            };

            webView.CoreWebView2.ProcessFailed += (o, e) =>
            {
                browserResult.ResultType = BrowserResultType.HttpError;
                browserResult.Error = $"Webview2 Runtime Error: {e.ExitCode} - {e.ProcessDescription}";
                Application.ExitThread();
            };

            ((System.ComponentModel.ISupportInitialize)webView).EndInit();
            form.ResumeLayout(false);
            form.PerformLayout();

        }

        public Dictionary<string, string> GetAuthCookies()
        {
            return _authCookies;
        }

        /// <summary>
        /// Keeps cookies whose names start with the prefix, and a later cookie with the same name
        /// overwrites an earlier one.
        /// </summary>
        private async Task<Dictionary<string, string>> CaptureAuthCookiesAfterLogin(WebView2 webView, string url)
        {

            var cookies = await webView.CoreWebView2.CookieManager.GetCookiesAsync(url);
            var authCookies = new Dictionary<string, string>();
            foreach (var cookie in cookies)
            {
                if (cookie.Name.StartsWith("asm.is.svc"))
                {
                    authCookies[cookie.Name] = cookie.Value;
                }
            }
            return authCookies;
        }

        public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
        {
            isLoggingOut = false;
            // Stays UserCancel when the user closes the window before any handler changes the
            // result.
            var browserResult = new BrowserResult { ResultType = BrowserResultType.UserCancel };
            Application.EnableVisualStyles();

            await ThreadExtensions.RunAsStaThread(async () =>
            {
                using (var form = _formFactory())
                using (var browser = new WebView2())
                {
                    await SetWebView2PropertiesAndEvents(form, browser, options, browserResult);


                    form.FormClosed += (o, e) =>
                    {
                        return;
                    };

                    form.Controls.Add(browser);
                    browser.Show();
                    form.Show();
                    // Blocks until ExitThread or closing the form ends the loop, after which
                    // browserResult holds whatever the handlers wrote.
                    Application.Run(form);
                    form.Hide();
                    browser.Hide();
                }
            });

            return browserResult;
        }



    }


}
