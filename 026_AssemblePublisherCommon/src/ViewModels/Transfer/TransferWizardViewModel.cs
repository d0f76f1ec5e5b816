/*
 * Serves as the base for transfer wizards. It tracks login state from ConnectEvent and
 * DisconnectEvent messages and exposes the connection, a connected flag and an administrator flag
 * for binding. Subclasses supply the help link and turn the selected model associations into
 * processing view models. Logout signs out, broadcasts a DisconnectEvent and restarts the wizard,
 * and every restart clears the connection state before the base resets its steps.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Dto.Contracts;
using Assemble.Publisher.Common.Events;
using Assemble.Publisher.Common.Models;
using Assemble.Publisher.Common.Models.Publish;
using Caliburn.Micro;

namespace Assemble.Publisher.Common.ViewModels.Transfer
{
    public abstract class TransferWizardViewModel<TModel> : WizardViewModel<TModel>, 
        ITransferWizardViewModel, 
        IHandle<ConnectEvent>,
        IHandle<DisconnectEvent> where TModel : AssembleProcessModel
    {
        private bool _isConnected;
        private ConnectionInfo _connection;
        private bool _isAdministrator;

        protected TransferWizardViewModel(TModel model,
            IEventAggregator eventAggregator,
            IWindowManager windowManager) : base(model, eventAggregator, windowManager)
        {
        }

        protected abstract string HelpUrl { get; }

        public void Logout()
        {
            // Order matters: sign out first, then broadcast so handlers (this class included) drop
            // their state, then restart. The publish is not awaited, so the restart does not wait
            // for handlers.
            Model.Connection.Logout(true);
            EventAggregator.PublishOnCurrentThreadAsync(new DisconnectEvent());
            RestartWizard();
        }

        protected override void RestartWizard()
        {
            // Cleared here as well as by the DisconnectEvent handler, so any restart leaves the
            // wizard disconnected even when no event was sent.
            IsConnected = false;
            Connection = null;
            base.RestartWizard();
        }

        public virtual void ShowHelp()
        {
            ProcessStartInfo info = new ProcessStartInfo(HelpUrl);
            // UseShellExecute makes the shell open the link with its registered handler instead of
            // trying to run it as an executable.
            info.UseShellExecute = true;
            info.Verb = "open";
            Process.Start(info);
        }

        public virtual void ProjectLink()
        {
            // Forwards only when the processing step is active; in any other step nothing happens.
            if (ActiveItem is ProcessingViewModel viewModel) {
                viewModel.ProjectLink();
            }
        }

        public bool IsConnected
        {
            get => _isConnected;
            set
            {
                if (value == _isConnected) return;
                _isConnected = value;
                NotifyOfPropertyChange(() => IsConnected);
            }
        }

        public ConnectionInfo Connection
        {
            get => _connection;
            set
            {
                if (Equals(value, _connection)) return;
                _connection = value;
                NotifyOfPropertyChange(() => Connection);
            }
        }

        public bool IsAdministrator
        {
            get => _isAdministrator;
            set
            {
                if (value == _isAdministrator) return;
                _isAdministrator = value;
                NotifyOfPropertyChange(() => IsAdministrator);
            }
        }

        /// <summary>
        /// Receives the chosen model associations; each returned view model is one unit of work for
        /// the processing step.
        /// </summary>
        public abstract System.Collections.Generic.IEnumerable<ModelProcessViewModel> CreateProcessingViewModels(
            System.Collections.Generic.List<ModelAssociation> models);

        public async Task HandleAsync(ConnectEvent message, CancellationToken cancellationToken)
        {
            // Connection and administrator flag are set before IsConnected, so bindings that react
            // to IsConnected already see both. A null PublisherConfiguration or UserConfiguration
            // makes this throw.
            Connection = message.Connection;
            IsAdministrator = message.PublisherConfiguration.UserConfiguration.IsAdministrator;
            IsConnected = true;
        }

        public async Task HandleAsync(DisconnectEvent message, CancellationToken cancellationToken)
        {
            Connection = null;
            // IsAdministrator keeps its last value.
            IsConnected = false;
        }
    }
}
