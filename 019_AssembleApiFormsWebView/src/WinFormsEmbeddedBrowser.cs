/*
 * Shows a sign-in or sign-out page in a WebView2 control inside a WinForms window and reports the
 * outcome as a BrowserResult for IdentityModel.OidcClient. InvokeAsync builds the form and the
 * control inside an action passed to RunAsStaThread, and runs a message loop for the form there.
 * SetWebView2PropertiesAndEvents prepares the control and registers handlers. Those handlers write
 * into one shared BrowserResult and call Application.ExitThread, which ends that loop. The
 * isLoggingOut field passes state from the request handler to the navigation handler.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

using Assemble.Common.Extensions;

using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Assemble.Api.Forms.WebView
{
    /// <summary>
    /// A WinForms implementation of an embedded browser control
    /// </summary>
    /// <seealso cref="IdentityModel.OidcClient.Browser.IBrowser" />
    public class WinFormsEmbeddedBrowser : IBrowser
    {
        /// <summary>
        /// Called once per InvokeAsync, so each invocation gets a new form, which is disposed when
        /// the loop ends.
        /// </summary>
        private readonly Func<Form> _formFactory;

        /// <summary>
        /// Set when a filtered request does not contain EndUrl, which means it matched one of the
        /// logout patterns; NavigationCompleted reads it and clears it.
        /// </summary>
        private bool isLoggingOut = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Assemble.Api.Forms.WebView.WinFormsEmbeddedBrowser" /> class.
        /// </summary>
        /// <param name="formFactory">The form factory to create a form with an erbedded web view.</param>
        public WinFormsEmbeddedBrowser(Func<Form> formFactory)
        {
            _formFactory = formFactory;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Assemble.Api.Forms.WebView.WinFormsEmbeddedBrowser" /> class.
        /// </summary>
        /// <param name="title">The title of the window.</param>
        /// <param name="width">The width of the window.</param>
        /// <param name="height">The height of the window.</param>
        public WinFormsEmbeddedBrowser(string title = "Authenticating ...", int width = 1024, int height = 768) :
            this(() => new Form
            {
                Name = "WebAuthentication",
                Text = title,
                Width = width,
                Height = height,
                Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("Assemble.Api.Forms.Images.Autodesk.ico")),
            })
        { }

        /// <summary>
        /// Method invoked, which the browser is expected to overwrite.
        /// </summary>
        /// <param name="options">Options describing the invocation.</param>
        /// <returns>
        /// The result value.
        /// </returns>
        public async Task<BrowserResult> InvokeAsync(BrowserOptions options)
        {
            // Cleared first so that a flag left over from an earlier invocation cannot end this
            // one on its first completed navigation.
            isLoggingOut = false;
            // Stays UnknownError if the user closes the window before any handler sets a result.
            BrowserResult result = new BrowserResult
            {
                ResultType = BrowserResultType.UnknownError,
            };

            Application.EnableVisualStyles();

            await new Action(async () =>
            {
                using (Form form = _formFactory())
                {
                    using (WebView2 browser = new WebView2())
                    {
                        // Runs before Application.Run, so every handler is in place before the
                        // form's loop starts.
                        await SetWebView2PropertiesAndEvents(form, browser, options, result);

                        form.FormClosed += (o, e) => { };
                        form.Controls.Add(browser);

                        browser.Show();
                        form.Show();

                        // Blocks until the form closes or a handler calls Application.ExitThread.
                        Application.Run(form);

                        form.Hide();
                        browser.Hide();
                    }
                }
            }).RunAsStaThread();

            return result;
        }

        private async Task SetWebView2PropertiesAndEvents(Form form, WebView2 webView, BrowserOptions options, BrowserResult browserResult)
        {
            form.SuspendLayout();
            ((ISupportInitialize)webView).BeginInit();

            webView.Dock = DockStyle.Fill;

            // A fixed folder under the roaming AppData path, so the cookies and session data
            // WebView2 keeps there carry over to later invocations.
            string commondData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Assemble_WebView2";
            var env = await CoreWebView2Environment.CreateAsync(null, commondData);
            var task = webView.EnsureCoreWebView2Async(env);
            // Pumps messages with DoEvents until initialization finishes, because CoreWebView2 is
            // null until EnsureCoreWebView2Async completes.
            while (!task.IsCompleted)
            {
                Application.DoEvents();
            }
            webView.Source = new Uri(options.StartUrl, UriKind.Absolute);
            // Only requests matching these wildcard patterns raise WebResourceRequested; the two
            // logout filters cover both letter cases.
            webView.CoreWebView2.AddWebResourceRequestedFilter("*" + options.EndUrl + "*", CoreWebView2WebResourceContext.All);
            webView.CoreWebView2.AddWebResourceRequestedFilter("*account/logout*", CoreWebView2WebResourceContext.All);
            webView.CoreWebView2.AddWebResourceRequestedFilter("*Account/Logout*", CoreWebView2WebResourceContext.All);

            webView.CoreWebView2.WebResourceRequested += (o, e) =>
            {
                // Any other filtered request must be a logout URL. The flag lets the logout page
                // finish loading instead of closing the window at once.
                if (e.Request.Uri.Contains(options.EndUrl))
                {
                    if (options.ResponseMode == OidcClientOptions.AuthorizeResponseMode.FormPost)
                    {
                        browserResult.ResultType = BrowserResultType.Success;

                        // With form post, the authorization response is in the request body. A
                        // request with no content gives an empty Response string.
                        MemoryStream ms = new MemoryStream();
                        (e.Request.Content ?? new MemoryStream()).CopyTo(ms);
                        byte[] data = ms.ToArray();
                        browserResult.Response = Encoding.UTF8.GetString(data);
                        Application.ExitThread();
                    }
                    else
                    {
                        browserResult.ResultType = BrowserResultType.Success;
                        // In other response modes the response is carried in the callback URI
                        // itself, so the whole URI is returned.
                        browserResult.Response = e.Request.Uri;
                        Application.ExitThread();
                    }
                }
                else
                {
                    isLoggingOut = true;
                }
            };

            webView.CoreWebView2.NavigationCompleted += (o, e) =>
            {
                if (e.IsSuccess)
                {
                    // The first successful navigation after a logout request ends the window with
                    // Success.
                    if (isLoggingOut)
                    {
                        isLoggingOut = false;
                        browserResult.ResultType = BrowserResultType.Success;
                        Application.ExitThread();
                    }
                }
                else
                {
                    browserResult.ResultType = BrowserResultType.HttpError;
                    // Puts a space before each capitalized word, so ConnectionAborted becomes "
                    // Connection Aborted", with a leading space.
                    browserResult.Error = Regex.Replace(e.WebErrorStatus.ToString(), "([A-Z])([a-z]*)", " $1$2");
                    Application.ExitThread();
                }
            };

            webView.CoreWebView2.ProcessFailed += (o, e) =>
            {
                browserResult.ResultType = BrowserResultType.HttpError;
                // Raised when a WebView2 process fails, and reported as an HTTP error with the
                // process exit code and description.
                browserResult.Error = $"Webview2 Runtime Error: {e.ExitCode} - {e.ProcessDescription}";
                Application.ExitThread();
            };

            ((ISupportInitialize)webView).EndInit();
            // ResumeLayout(false) followed by PerformLayout applies the Fill docking in a single
            // layout pass.
            form.ResumeLayout(false);
            form.PerformLayout();
        }
    }
}
