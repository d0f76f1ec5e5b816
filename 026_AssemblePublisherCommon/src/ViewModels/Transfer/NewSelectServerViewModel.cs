/*
 * Lets the user type a server name, turns it into a publish service URL through a ConnectionModel,
 * and derives a site URL from it by dropping a leading "api-" from the host. The connect command
 * is enabled only while the name is non-empty, and the Server setter re-checks this on every edit.
 * When a URL is found, the screen closes itself with a true result.
 */
using Assemble.Publisher.Common.Models;
using Caliburn.Micro;
using GalaSoft.MvvmLight.Command;
using System;
using System.Windows;
using Assemble.Wcf.Contracts;

namespace Assemble.Publisher.Common.ViewModels.Transfer
{
    public class NewSelectServerViewModel :Screen, IWizardStepViewModel
    {
        private readonly IAuthenticatedProjectService _projectService;

        public NewSelectServerViewModel(IAuthenticatedProjectService projectService
        )
        {
            _projectService = projectService;
            ConnectCommand = new RelayCommand(Connect, CanConnect);
        }

        private string _server;

        public string Server
        {
            get => _server;
            set
            {
                _server = value;
                NotifyOfPropertyChange(() => Server);
                // Re-evaluates CanConnect, so the connect button follows each change to the typed
                // text.
                ConnectCommand.RaiseCanExecuteChanged();
            }
        }

        public Uri PublishServiceUrl { get; private set; }
        public Uri SiteUrl { get; private set; }

        public RelayCommand ConnectCommand { get; set; }

        private bool CanConnect()
        {
            // A null Server makes the comparison false, so both null and empty text disable
            // connecting.
            return Server?.Length > 0;
        }

        private void Connect()
        {
            using (new WaitCursor())
            {
                ConnectionModel connectionModel = new ConnectionModel(null, true, new NullConfigurationProvider());
                // If GetApiUrl yields null, nothing more happens: the screen stays open and
                // SiteUrl keeps its earlier value.
                this.PublishServiceUrl = connectionModel.GetApiUrl(this.Server);

                if (this.PublishServiceUrl != null)
                {
                    var uriBuilder = new UriBuilder(this.PublishServiceUrl);
                    // Example: host "api-site.test" becomes "site.test" and the scheme, port and
                    // path are carried over; hosts without the prefix are left as they are.
                    if (uriBuilder.Host.StartsWith("api-"))
                    {
                        uriBuilder.Host = uriBuilder.Host.Substring(4);
                    }

                    this.SiteUrl = uriBuilder.Uri;


                    // Invoke runs the close on the application's dispatcher thread and waits until
                    // it has finished.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        TryClose(true);
                    });
                   
                }
            }
        }



        public string ContinueAction { get; }
        public bool CanContinue { get; }
        public bool Continue()
        {
            return false;
        }

        public bool CanGoBack { get; }

        public bool GoBack()
        {
            return false;
        }

        public bool Cancel()
        {
            return false;
        }

        public bool CanSkip { get; }
    }
}
