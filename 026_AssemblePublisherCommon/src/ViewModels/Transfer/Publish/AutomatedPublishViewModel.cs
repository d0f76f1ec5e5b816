/*
 * Runs a batch publish in the background and shows its progress through a taskbar progress view
 * model, a current-task text and the window title. On activation it subscribes to the publishing
 * service's progress, task and model-completed events, then starts PublishAsync with the token of
 * a cancellation source that every confirmed close cancels. The taskbar state also serves as the
 * run state: Normal while publishing, None after success and Error after a failure. TryCloseAsync
 * reads that state to decide whether the user must confirm first, and a successful run calls it
 * itself to close the window. The completed-model count from the service drives both the title and
 * the lookup of the current model's name.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Shell;
using Assemble.Publisher.Common.Models.Publish;
using Caliburn.Micro;

namespace Assemble.Publisher.Common.ViewModels.Transfer.Publish
{
    public class AutomatedPublishViewModel : ScreenViewModel<AutomatedPublishModel>
    {
        /// <summary>
        /// Created once in the constructor; cancelling it stops the PublishAsync call started on
        /// activation.
        /// </summary>
        private CancellationTokenSource _cancellation;
        /// <summary>
        /// Running total reported by ModelCompleted; it is the numerator of the title and the
        /// number of names skipped to find the current model.
        /// </summary>
        private int _modelsCompleted;
        private TaskBarProgressViewModel _progress;
        private string _currentTask;
        private string _closeLabel;

        public AutomatedPublishViewModel(AutomatedPublishModel model) : base(model)
        {
            Progress = new TaskBarProgressViewModel();
            CloseLabel = "Cancel";
            CurrentTask = "Initializing";

            _cancellation = new CancellationTokenSource();

            // Model.BatchInfo must already be set here, because building the title counts and
            // names its models.
            UpdateDisplayName();
        }

        private void UpdateDisplayName()
        {
            // While some models remain, the title shows the 1-based position of the one in
            // progress: with 1 of 3 done it reads "(2/3)" plus the second model's name. Once 3 of
            // 3 are done it switches to "Published (3/3) Models". An empty batch gives "(0/0)" at
            // once.
            DisplayName = _modelsCompleted < ModelCount
                ? $"Assemble: Publishing ({_modelsCompleted+1}/{ModelCount}) {CurrentModel}"
                : $"Assemble: Published ({_modelsCompleted}/{ModelCount}) Models";
        }

        public override async Task TryCloseAsync(bool? dialogResult = null)
        {
            // Any taskbar state other than Normal means nothing is running, so closing needs no confirmation. While
            // publishing, the user must confirm the cancel first.
            bool result = Progress.State != TaskbarItemProgressState.Normal;
            if (!result)
            {
                var prompt = MessageBox.Show("Are you sure you want to cancel your batch publishing operation?",
                    "Cancel", MessageBoxButton.YesNo);

                if (prompt == MessageBoxResult.No)
                {
                    return;
                }
            }

            // This also runs on the auto-close after success, when the publish has already
            // returned.
            _cancellation.Cancel();

            // With no result passed in, the dialog result is true when nothing was running, and
            // false when the user confirmed a cancel during the run.
            await base.TryCloseAsync(dialogResult ?? result);
        }

        protected override async Task OnActivateAsync(CancellationToken cancellationToken)
        {
            await base.OnActivateAsync(cancellationToken);
            // Handlers are attached before the publish starts, so events raised from its start
            // reach this view model.
            Model.PublishingService.ProgressChanged += OnProgressChanged;
            Model.PublishingService.TaskChanged += OnTaskChanged;
            Model.PublishingService.ModelCompleted += OnModelCompleted;

            // The task is not awaited, so activation returns at once; the publish, the state
            // changes and the auto-close all run on a thread-pool thread.
            Task.Run(async () =>
            {
                try
                {
                    // Set before publishing, so a close attempt during the run goes through the
                    // confirmation prompt.
                    Progress.State = TaskbarItemProgressState.Normal;
                    await Model.PublishingService.PublishAsync(Model.BatchInfo, _cancellation.Token);
                    // Leaving Normal before the auto-close lets TryCloseAsync skip the prompt.
                    Progress.State = TaskbarItemProgressState.None;
                    CloseLabel = "Close";
                    await TryCloseAsync(true); // Auto-close
                }
                catch (Exception)
                {
                    Progress.State = TaskbarItemProgressState.Error;
                    // The window stays open after an error so the log can be checked.
                    CloseLabel = "Close"; // Keep open - report log file
                    throw;
                }
            });

        }

        /// <summary>
        /// Total models across all projects, recomputed on each read.
        /// </summary>
        private int ModelCount => Model.BatchInfo.Projects.Sum(p => p.Models.Count);

        /// <summary>
        /// Flattens model names in project order and skips those already done, giving the name of
        /// the model in progress; null once all are complete.
        /// </summary>
        private string CurrentModel => Model.BatchInfo.Projects.SelectMany(p => p.Models.Select(m => m.Name))
            .Skip(_modelsCompleted).FirstOrDefault();

        private void OnModelCompleted(object sender, int modelsCompleted)
        {
            // The event carries the running total, not an increment, so the value is assigned
            // directly.
            _modelsCompleted = modelsCompleted;

            UpdateDisplayName();
        }

        private void OnTaskChanged(object sender, string task)
        {
            CurrentTask = task;
        }

        private void OnProgressChanged(object sender, double progress)
        {
            Progress.Value = progress;
        }

        public TaskBarProgressViewModel Progress
        {
            get => _progress;
            set
            {
                if (Equals(value, _progress)) return;
                _progress = value;
                NotifyOfPropertyChange(() => Progress);
            }
        }

        public string CurrentTask
        {
            get => _currentTask;
            set
            {
                if (value == _currentTask) return;
                _currentTask = value;
                NotifyOfPropertyChange(() => CurrentTask);
            }
        }

        public string CloseLabel
        {
            get => _closeLabel;
            set
            {
                if (value == _closeLabel) return;
                _closeLabel = value;
                NotifyOfPropertyChange(() => CloseLabel);
            }
        }
    }
}
