/*
 * Wizard step that signs the user in to the selected server through an embedded WebView2 browser.
 * Credentials arrive through SetBearerCredentials or SetAuthCookie and are written onto the
 * selected connection. The step advances the wizard as soon as a connection attempt succeeds. It
 * also registers itself as the model's logout helper, so logout can send the browser to the
 * server's logout page.
 */
namespace Assemble.Publisher.Common.ViewModels.Transfer
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using Assemble.Publisher.Common.Interfaces;
    using Assemble.Publisher.Common.Models;
    using Microsoft.Web.WebView2.Wpf;
    using NLog;

    public class SignInViewModel : 
        TransferStepViewModel<ConnectionModel>, 
        ILogout
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Assigned from outside; while it is null, Logout does nothing.
        /// </summary>
        public WebView2? Browser { get; set; }

        public SignInViewModel(ConnectionModel model, ITransferWizardViewModel wizard) 
            : base(model, wizard)
        {
            // Lets the connection model route logout requests through this step's browser.
            model.LogoutHelper = this;

            this.ContinueAction = "Continue";
            this.ProjectLinkVisible = "Hidden";
        }

        protected override async Task OnActivateAsync(CancellationToken cancellationToken)
        {
            // Credentials that already connect skip this step straight away.
            if (this.CanContinue)
            {
                this.Wizard.Continue();
            }
        }

        public string PrettyServer => this.Model.SelectedConnection.PrettyServer;

        public string LoginUrl
        {
            get => this.Model.LoginUrl;
            set
            {
                if (value == this.Model.LoginUrl)
                {
                    return;
                }

                this.Model.LoginUrl = value;
                this.NotifyOfPropertyChange(() => this.LoginUrl);
            }
        }

        public string BearerToken
        {
            get => this.Model.SelectedConnection.BearerToken;
            set
            {
                if (value == this.Model.SelectedConnection.BearerToken)
                {
                    return;
                }

                this.Model.SelectedConnection.BearerToken = value;
                this.NotifyOfPropertyChange(() => this.BearerToken);

                this.UpdateWizard();
            }
        }

        public string EmailAddress
        {
            get => this.Model.SelectedConnection.Email;
            set
            {
                if (value == this.Model.SelectedConnection.Email)
                {
                    return;
                }

                this.Model.SelectedConnection.Email = value;
                this.NotifyOfPropertyChange(() => this.EmailAddress);

                this.UpdateWizard();
            }
        }

        public Dictionary<string, string> AuthCookies
        {
            get => this.Model.SelectedConnection.AuthCookies;
            set
            {
                if (value == this.Model.SelectedConnection.AuthCookies)
                {
                    return;
                }

                this.Model.SelectedConnection.AuthCookies = value;
                this.NotifyOfPropertyChange(() => this.AuthCookies);

                this.UpdateWizard();
            }
        }

        /// <summary>
        /// Each read performs a real connection attempt. It is true only when cookies or a bearer
        /// token exist and that attempt succeeds.
        /// </summary>
        public override bool CanContinue =>
            (this.AuthCookies.Count > 0 || !string.IsNullOrEmpty(this.BearerToken)) &&
            this.Model.Connect() == ConnectResult.Success;

        public override bool Continue()
        {
            var result = this.Model.Connect();
            return result == ConnectResult.Success;
        }

        public void SetBearerCredentials(string bearerToken, string emailAddress)
        {
            this.Model.SelectedConnection.BearerToken = bearerToken;
            this.Model.SelectedConnection.Email = emailAddress;

            this.BearerToken = bearerToken;
            this.EmailAddress = emailAddress;
            
            // Advances as soon as the new credentials connect successfully.
            if (this.CanContinue)
            {
                this.Wizard.Continue();
            }
        }

        public void SetAuthCookie(Dictionary<string, string> cookies)
        {
            this.Model.SelectedConnection.AuthCookies = cookies;
            this.AuthCookies = cookies;

            if (this.CanContinue)
            {
                this.Wizard.Continue();
            }
        }

        public void AuthenticationError(string error)
        {
            this.Wizard.Continue();
        }

        public void Logout(string baseUrl)
        {
            // The leading slash resolves the path from the host root, dropping any path in
            // baseUrl. The browser is hidden while the logout page loads.
            var logoutUri = new Uri(new Uri(baseUrl), "/Accounts/Logout");
            if (this.Browser != null)
            {
                this.Browser.Source = logoutUri;
                this.Browser.Visibility = Visibility.Collapsed;
            }
        }
    }
}
