/*
 * Final wizard step that runs the transfer. On activation it builds one item view model per model
 * association and starts Run on a pool thread. Run first initializes every item, then processes
 * them in order with a shared timer and the wizard's cancellation source. While it runs, progress
 * events recompute the taskbar fraction from the summed item values. At the end Run sets the
 * taskbar state and value, shows the project link if any item succeeded, and sets IsFinished,
 * which enables Close.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Shell;
using Assemble.Domain.Utility;
using Assemble.Publisher.Common.Events;
using Assemble.Publisher.Common.Models;
using Assemble.Publisher.Common.Models.Publish;
using Caliburn.Micro;
using NLog;

namespace Assemble.Publisher.Common.ViewModels.Transfer
{
    /// <summary>
    /// Last wizard step: builds one processing item per target model, initializes them all, then
    /// processes them one after another off the UI thread, mirroring progress on the taskbar.
    /// Progress ends at 1 with state None on success and Error when an item failed.
    /// </summary>
    public class ProcessingViewModel : TransferStepViewModel<AssembleProcessModel>, IHandle<ProgressEvent>
    {
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private BindableCollection<ModelProcessViewModel> _models;
        private bool _isFinished;

        public ProcessingViewModel(AssembleProcessModel model, ITransferWizardViewModel wizard, IEventAggregator eventAggregator)
            : base(model, wizard)
        {
            DisplayName = wizard.DisplayName;
            ContinueAction = "Close";
            ProjectLinkVisible = "Hidden";
            // HandleAsync runs on whichever thread publishes the event, which is not necessarily
            // the UI thread.
            eventAggregator.SubscribeOnPublishedThread(this);
        }

        public BindableCollection<ModelProcessViewModel> Models
        {
            get => _models;
            set
            {
                if (value == _models) return;
                _models = value;
                NotifyOfPropertyChange(() => Models);
            }
        }

        public bool IsFinished
        {
            get => _isFinished;
            private set
            {
                if (value == _isFinished) return;
                _isFinished = value;
                NotifyOfPropertyChange(() => IsFinished);
                // CanContinue and Continue both depend on IsFinished, so the wizard is told after
                // every change.
                UpdateWizard();
            }
        }

        public override bool CanContinue => IsFinished;

        public override bool CanGoBack => false;

        public override bool Continue()
        {
            return IsFinished;
        }

        public override bool Cancel()
        {
            if (!IsFinished)
            {
                // Run checks this source between items, so the item that is running is not
                // interrupted by this call. The method returns true in both cases.
                Wizard.CancellationSource.Cancel();
            }
            return true;
        }

        protected override async Task OnActivateAsync(CancellationToken cancellationToken)
        {
            await base.OnActivateAsync(cancellationToken);
            // The list is rebuilt on each activation from the current model associations.
            Models = new BindableCollection<ModelProcessViewModel>(Wizard.CreateProcessingViewModels(Model.ModelAssociations));
            Wizard.Progress.State = TaskbarItemProgressState.Normal;
            // The task is not awaited. Run catches processing exceptions itself and turns them
            // into a cancellation.
            _ = Task.Run(() => Run(Wizard.CancellationSource));
        }

        private void Run(CancellationTokenSource cancellation)
        {
            using (var timer = new PerformanceTimer(Model.ApplicationName))
            {
                try
                {
                    // Every item is initialized before any is processed. TakeWhile stops
                    // initializing at the first check that sees cancellation.
                    foreach (var model in Models.TakeWhile(m => !cancellation.IsCancellationRequested))
                    {
                        model.Initialize(Model, cancellation.Token);
                    }
                    foreach (var model in Models)
                    {
                        // Once cancelled, each remaining item is told to cancel instead of being
                        // processed.
                        if (cancellation.IsCancellationRequested)
                        {
                            model.Cancel();
                            continue;
                        }
                        model.Process(Model, timer, cancellation);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Error processing models");
                    // Cancelling here makes the final taskbar state Error, even if some items
                    // succeeded.
                    cancellation.Cancel();
                }
            }
            // Example with three items: if one has IsFailed set, or the run was cancelled, the
            // state is Error. If all succeed without cancellation, the state is None.
            Wizard.Progress.State = cancellation.IsCancellationRequested || Models.Any(m => m.IsFailed)
                ? TaskbarItemProgressState.Error
                : TaskbarItemProgressState.None;
            // Forced to a full bar even when the run failed or was cancelled.
            Wizard.Progress.Value = 1;
            ProjectLinkVisible = Models.Any(m => m.ProcessStatus == ProcessStatus.Success) ? "Visible" : "Hidden";
            // Set last, so Close becomes available only after the final state is set, and later
            // progress events are ignored.
            IsFinished = true;
        }

        public async Task HandleAsync(ProgressEvent message, CancellationToken cancellationToken)
        {
            if (Models == null || IsFinished) return;
            // Example: values 30 and 50 out of maxima 100 and 100 give 80 / 200 = 0.4. A zero
            // total maximum gives 0 instead of dividing by zero, and Min caps the fraction at 1.
            var maximum = Models.Sum(m => m.ProgressMaximum);
            Wizard.Progress.Value = maximum == 0 ? 0 : Math.Min(1, (double)Models.Sum(m => m.ProgressValue) / maximum);
        }

        /// <summary>
        /// Opens the first processed model's results page in the default browser.
        /// </summary>
        public void ProjectLink()
        {
            // Uses the first successful item. If none succeeded, nothing opens.
            var model = Models?.FirstOrDefault(m => m.ProcessStatus == ProcessStatus.Success);
            if (model != null)
            {
                Process.Start(new ProcessStartInfo(model.GetResultsPath(Model)) { UseShellExecute = true, Verb = "open" });
            }
        }
    }
}
