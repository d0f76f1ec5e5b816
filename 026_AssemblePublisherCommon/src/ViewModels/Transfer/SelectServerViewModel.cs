/*
 * Drives the wizard step where the user picks or types a server and connects to it. The selected
 * connection lives on the shared connection model. The editable text and the selected item are
 * kept in step by their two setters calling each other, while _isUpdatingServer holds back the
 * "server required" error during programmatic changes. Activation reloads the list and then
 * restores a prior choice or applies the auto-publish server and continues. Continue turns the
 * text into a connection and tries to connect, then publishes a ConnectEvent, shows a version
 * error, or queues a sign-in step.
 */
namespace Assemble.Publisher.Common.ViewModels.Transfer
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Threading;
    using Assemble.Publisher.Common;
    using Assemble.Publisher.Common.Events;
    using static Assemble.Publisher.Common.Extensions;
    using Assemble.Publisher.Common.Models;
    using Assemble.Publisher.Common.Models.Publish;
    using Caliburn.Micro;
    using NLog;
    using LogManager = NLog.LogManager;
    using static Assemble.Publisher.Common.XmlConfigurationProvider;

    public class SelectServerViewModel :
        TransferStepViewModel<ConnectionModel>, IHandle<DisconnectEvent>
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private string _selectedServerText;
        /// <summary>
        /// Default margin. The ErrorsChanged handler raises the bottom to 18 when SelectedServer
        /// errors change, and this class does not set it back.
        /// </summary>
        private Thickness _selectServerMargin = new(6d, 0d, 3d, 0d);
        private bool _hasVersionError;
        private BindableCollection<ConnectionInfo> _servers;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// True during activation and while SelectedServer raises its change notification.
        /// ServerIsValid skips the "server required" error while it is set, so passing null
        /// selections are not reported.
        /// </summary>
        private bool _isUpdatingServer;
        /// <summary>
        /// Same object as the process model, held as IProjectsModel so Continue can check that a
        /// project list can be fetched over the connection.
        /// </summary>
        private IProjectsModel _projectsModel;
        private string _applicationName;

        public SelectServerViewModel(
            AssembleProcessModel model, ITransferWizardViewModel wizard, IEventAggregator eventAggregator)
            : base(model.Connection, wizard)
        {
            // The process model's Connection became this step's Model through the base
            // constructor; the model itself is kept for project lookups.
            _projectsModel = model;
            _applicationName = model.ApplicationName;
            _eventAggregator = eventAggregator;
            this.ProjectLinkVisible = "Hidden";
            this.ContinueAction = "Connect";
            this.Servers = new BindableCollection<ConnectionInfo>();
            // Subscribes to DisconnectEvent so HandleAsync can rebuild the server list after a
            // disconnect.
            eventAggregator.SubscribeOnPublishedThread(this);

            this.ErrorsChanged += this.ErrorsChangedEvent;
        }

        private void ErrorsChangedEvent(object sender, System.ComponentModel.DataErrorsChangedEventArgs e)
        {
            // Fires for any change to SelectedServer errors, including when they are cleared, so
            // the wider margin stays once set.
            if (e.PropertyName == nameof(SelectedServer))
            {
                this.SelectServerMargin = new Thickness(6d, 0d, 3d, 18d);
            }
        }

        public Thickness SelectServerMargin
        {
            get => this._selectServerMargin;
            set
            {
                // Thickness equality compares all four sides, so an identical margin raises no
                // notification.
                if (value.Equals(this._selectServerMargin))
                {
                    return;
                }

                this._selectServerMargin = value;
                this.NotifyOfPropertyChange(nameof(this.SelectServerMargin));
            }
        }

        public BindableCollection<ConnectionInfo> Servers
        {
            get => this._servers;
            set
            {
                if (value == this._servers)
                {
                    return;
                }

                this._servers = value;
                this.NotifyOfPropertyChange(() => this.Servers);
            }
        }

        /// <summary>
        /// Routes DataAnnotations validation of this property to ServerIsValid, which reads the
        /// whole view model instead of just the value.
        /// </summary>
        [CustomValidation(typeof(SelectServerViewModel), nameof(ServerIsValid))]
        public ConnectionInfo SelectedServer
        {
            // Stored on the shared model rather than in a field, so later steps see the same
            // connection.
            get => this.Model.SelectedConnection;
            set
            {
                if (value == this.Model.SelectedConnection)
                {
                    return;
                }

                this.Model.SelectedConnection = value;
                // A connection resolved from typed text may not be in the list yet; it is appended
                // so the combo box can show it as selected.
                if (value != null)
                {
                    if (!this.Servers.Contains(value))
                    {
                        this.Servers.Add(value);
                    }
                }

                // The previous flag value is saved and restored so that, during OnActivateAsync
                // where the flag is already true, it stays true after this setter returns.
                var preTextUpdate = this._isUpdatingServer;
                this._isUpdatingServer = true;
                this.NotifyOfPropertyChange(() => this.SelectedServer);
                this._isUpdatingServer = preTextUpdate;

                if (this.SelectedServer != null)
                {
                    // The text setter matches this name back against the list. When it finds the
                    // same object, the SelectedServer setter returns early, which ends the mutual
                    // calls.
                    this.SelectedServerText = this.SelectedServer.PrettyServer;
                }

                this.UpdateWizard();
            }
        }

        public string SelectedServerText
        {
            get => this._selectedServerText;
            set 
            {
                if (value != this._selectedServerText)
                {
                    this._selectedServerText = value;
                    if (string.IsNullOrEmpty(value))
                    {
                        // Clearing the text clears the selection.
                        this.SelectedServer = null;
                    }
                    else
                    {
                        // Matches on the raw address or the display name, ignoring case, so "PROD"
                        // selects a connection whose PrettyServer is "prod". No match sets the
                        // selection to null and leaves the text for Continue to resolve.
                        this.SelectedServer = this.Servers.FirstOrDefault(
                            s => s.Server.Equals(value, StringComparison.InvariantCultureIgnoreCase) ||
                                 s.PrettyServer.Equals(value, StringComparison.InvariantCultureIgnoreCase));
                    }

                    this.NotifyOfPropertyChange(() => this.SelectedServerText);
                    this.UpdateWizard();
                }
            }
        }

        public bool HasVersionError
        {
            get => this._hasVersionError;
            set
            {
                if (value != this._hasVersionError)
                {
                    this._hasVersionError = value;
                    this.NotifyOfPropertyChange(() => this.HasVersionError);
                    this.UpdateWizard();
                }
            }
        }

        public string Title => "Select Server";

        /// <summary>
        /// The first step of the wizard, so there is nothing to go back to.
        /// </summary>
        public override bool CanGoBack => false;

        protected override async Task OnActivateAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Held true through the list reload, whose temporary selections would otherwise
                // raise the required error. The finally block clears it even if activation throws.
                this._isUpdatingServer = true;
                // Captured before UpdateServers, which replaces the selection with the first
                // listed server.
                var currentText = this.SelectedServerText;
                var currentConnection = this.SelectedServer;

                this.UpdateServers();
                // The base activation is given CancellationToken.None, so the token passed in does
                // not cancel it.
                await base.OnActivateAsync(CancellationToken.None);

                // Priority is the previous selection, then the auto-publish server name, then the
                // previously typed text.
                if (currentConnection != null)
                {
                    // Do not attempt to autoconnect if user has specified a connection
                    this.SelectedServer = currentConnection;
                }
                else if (AutoPublish.Config?.ServerName != null)
                {
                    // Otherwise, attempt to connect to Assemble as specified in autopublish file
                    Logger.Info($"AutoPublish: Setting server: '{AutoPublish.Config.ServerName}'");
                    // The name is resolved against the list as if typed. The wizard is then
                    // advanced with no user action.
                    this.SelectedServerText = AutoPublish.Config.ServerName;
                    this.Wizard.Continue();
                }
                else if (!string.IsNullOrEmpty(currentText))
                {
                    // Restore previous connection if any
                    this.SelectedServerText = currentText;
                }
            }
            finally
            {
                this._isUpdatingServer = false;
            }
        }

        private void UpdateServers()
        {
            // Rebuilds the list from the model and selects the first entry, or null when the model
            // has no connections.
            this.Servers.Clear();
            this.Servers.AddRange(this.Model.Connections);
            this.SelectedServer = this.Servers.FirstOrDefault();
        }

        public async Task HandleAsync(DisconnectEvent message, CancellationToken cancellationToken)
        {
            this.UpdateServers();
        }

        /// <summary>
        /// Any error already recorded for SelectedServer, such as one added by Continue, is
        /// returned first, so a new validation pass keeps it instead of wiping it.
        /// </summary>
        public static ValidationResult ServerIsValid(object obj, ValidationContext validation)
        {
            var viewModel = (SelectServerViewModel)validation.ObjectInstance;

            var errors = viewModel.GetErrors(nameof(SelectedServer));
            if (errors != null)
            {
                var error = errors.Cast<string>().FirstOrDefault();
                if (error != null)
                {
                    return new ValidationResult(error, new[] { nameof(SelectedServer) });
                }
            }

            // Typed text alone passes, because Continue can resolve an address that is not in the
            // list.
            if (!viewModel._isUpdatingServer && viewModel.SelectedServer == null && string.IsNullOrEmpty(viewModel.SelectedServerText))
            {
                return new ValidationResult(
                    "A valid Assemble Server is required", new[] { nameof(SelectedServer) });
            }

            return ValidationResult.Success!;
        }

        /// <summary>
        /// The model entry is removed by Guid even when the item is not in the list. The selection
        /// moves to the first remaining server only when the removed one was selected.
        /// </summary>
        public void RemoveServer(ConnectionInfo connection)
        {
            this.Model.RemoveConnection(connection.Guid);
            if (this.Servers.Remove(connection))
            {
                if (this.SelectedServer == connection)
                {
                    this.SelectedServer = this.Servers.FirstOrDefault();
                }
            }
        }

        public void DoEvents()
        {
            // Invoke at Background priority blocks until queued dispatcher work of higher
            // priority, such as data binding and input, has run. Pending edits from the text box
            // therefore reach these properties before Continue reads them.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
            }));
        }

        /// <summary>
        /// Ends the nested message loop of the given DispatcherFrame; any other argument type makes
        /// the cast throw.
        /// </summary>
        public object ExitFrame(object f)
        {
            ((DispatcherFrame)f).Continue = false;
            return null;
        }

        /// <summary>
        /// Returns true only after a connection is confirmed and ConnectEvent is published. A false
        /// result keeps the user on this step, with a validation error or a queued sign-in step.
        /// </summary>
        public override bool Continue()
        {
            // Order matters: flush pending UI updates, drop old errors, then validate current
            // values.
            this.DoEvents();
            this.ClearErrors();
            this.Validate();

            try
            {
                ConnectResult result;
                if (this.SelectedServer == null)
                {
                    var selectedServerText = this.SelectedServerText.Trim();
                    // SingleOrDefault throws if two entries match the text. The catch below then
                    // shows that as a connection error.
                    var existing = this.Servers.SingleOrDefault(
                        s => s.Server.Equals(selectedServerText, StringComparison.InvariantCultureIgnoreCase) ||
                             s.PrettyServer.Equals(selectedServerText, StringComparison.InvariantCultureIgnoreCase));
                    if (existing == null)
                    {
                        // The model builds the API URL from the text, and the API part is stripped
                        // again. The new ConnectionInfo therefore stores the server's base
                        // address.
                        var uri = new Uri(ServerConnectionViewModel.RemoveApiFromServerName(this.Model.GetApiUrl(selectedServerText).ToString()));
                        Logger.Info($"Uri: {uri}");
                        if (uri == null)
                        {
                            this.AddValidationError(() => this.SelectedServer, "Unable to connect to " + selectedServerText);
                            AbortIfAutoPublish($"Unable to connect to '{selectedServerText}'");
                            return false;
                        }

                        existing = new ConnectionInfo { Server = uri.ToString() };
                    }

                    this.Model.SelectedConnection = null;
                    this.SelectedServer = existing;
                }

                // An existing session is reused only if the project list can still be fetched.
                // Otherwise the token is dropped and a fresh Connect runs below.
                if (this.Model.IsConnected)
                {
                    // Disconnect from a previously-logged-on host resulted in IsConnected
                    // remaining true.

                    if (_projectsModel.GetAssembleProjects() != null)
                    {
                        LogConnection();
                        // Listeners receive the chosen connection together with the model's
                        // publisher configuration.
                        _eventAggregator.PublishOnCurrentThreadAsync(new ConnectEvent(this.SelectedServer, this.Model.PublisherConfiguration));
                        return true;
                    }
                    else
                    {
                        this.Model.SelectedConnection.BearerToken = string.Empty;
                        this.Model.IsConnected = false;
                    }
                }

                // Verify that the selected server supports bearer token authentication.
                // If not, and bearer token authentication is required, then this will result in a failed connection
                result = this.Model.Connect();
                // A successful connect whose project fetch fails is downgraded to Failure, which
                // sends it down the sign-in path below.
                if (result == ConnectResult.Success)
                {
                    // Connected anonymously, but got an anonymous bearer token.

                    if (_projectsModel.GetAssembleProjects() != null)
                    {
                        LogConnection();
                        _eventAggregator.PublishOnCurrentThreadAsync(new ConnectEvent(this.SelectedServer, this.Model.PublisherConfiguration));
                        return true;
                    }
                    else
                    {
                        this.Model.SelectedConnection.BearerToken = string.Empty;
                        this.Model.IsConnected = false;
                        result = ConnectResult.Failure;
                    }
                }

                if (result == ConnectResult.IncorrectVersion)
                {
                    // If the server returned a version error, it means we were able to connect without authenticating.
                    // Logging in wont help, so show an error and never sign in.
                    this.HasVersionError = true;
                    // The error is attached to SelectedServer, so ServerIsValid keeps reporting it
                    // until ClearErrors runs on the next Continue.
                    this.AddValidationError(() => this.SelectedServer, Strings.Incorrect_Version_Error);
                    return false;
                }

                // Any earlier version error is cleared once the server answers with a supported
                // version.
                this.HasVersionError = false;

                // If we've reached this point, it means that the server expects us to provide an authentication
                // token in order to sign in. If we have no auth tokens, then the user has never signed in before,
                // and we need to show the sign in page. If we already have an auth token, then perhaps it has expired
                // and we need to request a new auth token, so we also show the sign in page.
                if (string.IsNullOrEmpty(this.SelectedServer.BearerToken) ||
                    string.IsNullOrEmpty(this.SelectedServer.Email) ||
                    result == ConnectResult.Failure)
                {
                    // A login URL is needed before the sign-in step can be shown; a null URL is
                    // reported as a network error instead.
                    this.Model.UpdateLoginUrl();
                    if (this.Model.LoginUrl == null)
                    {
                        this.AddValidationError(() => this.SelectedServer, Strings.Network_Error);
                        return false;
                    }

                    // The sign-in step is queued. False is returned because no connection exists
                    // yet.
                    this.Wizard.AddSequence(new SignInViewModel(this.Model, this.Wizard));
                    return false;
                }

                LogConnection();
                _eventAggregator.PublishOnCurrentThreadAsync(new ConnectEvent(this.SelectedServer, this.Model.PublisherConfiguration));
                return true;
            }
            catch (Exception ex)
            {
                // On UnauthorizedAccessException the model is logged out. Every exception becomes
                // a friendly message on SelectedServer, and in auto-publish mode the wizard is
                // closed.
                Logger.Warn(ex, "Error connecting: ");
                if (ex is UnauthorizedAccessException)
                {
                    // Clear selected server to prevent getting stuck in a state where the login in page shows
                    // even after closing the dialog and retrying the publish.
                    this.Model.Logout(true);
                }
                var friendlyException = ex.ToFriendly();
                this.AddValidationError(() => this.SelectedServer, friendlyException.Message);
                AbortIfAutoPublish($"Error connecting to '{this.SelectedServer}: {ex}'");
                return false;
            }
        }

        /// <summary>
        /// Resolves the host only for the log entry. Any failure, including a bad URI or DNS error,
        /// is logged as a warning and swallowed, so it never blocks connecting.
        /// </summary>
        private void LogConnection()
        {
            var conn = this.SelectedServer;
            try
            {
                var server = new Uri(this.SelectedServer.Server);
                var hostAddresses = System.Net.Dns.GetHostAddresses(server.DnsSafeHost);
                Logger.Info("Connected to: {0} (URL: {1}, IP: [{2}])", conn.PrettyServer,
                    server, string.Join(", ", hostAddresses.Select(ip => ip.ToString())));
            }
            catch (Exception)
            {
                Logger.Warn("Error logging connection to: {0}", conn.Server);
            }
        }

        /// <summary>
        /// Acts only when an auto-publish configuration is loaded; it closes the wizard with a
        /// false result after logging why.
        /// </summary>
        private void AbortIfAutoPublish(string err)
        {
            if (AutoPublish.Config != null)
            {
                Logger.Error($"AutoPublish: Abort - " + err);
                this.Wizard.AcceptClose(false);
            }
        }
    }
}
