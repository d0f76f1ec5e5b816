/*
 * Runs a multi-step wizard as a conductor whose active screen is the current step of the topmost
 * sequence on a stack. Steps move forward and back through Continue and GoBack, which run on a
 * worker thread through ExecuteAsync and set IsBusy while they do. When a sequence publishes its
 * result, HandleAsync removes it from the stack and either returns to the sequence below or closes
 * the wizard once none is left. An overlay dialog can cover the page. While it is shown, Continue
 * accepts the overlay instead of advancing, and CanContinue follows the overlay. The outcome of
 * the whole wizard is exposed as the awaitable Task.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Publisher.Common.Events;
using Assemble.Publisher.Common.Models.Publish;
using Autofac.Core;
using Caliburn.Micro;
using NLog;

namespace Assemble.Publisher.Common.ViewModels
{
    public abstract class WizardViewModel<TModel> : 
        Conductor<IWizardStepViewModel>, IWizardViewModel, 
        IHandle<WizardSequenceResultEvent>
    {
        /// <summary>
        /// Completed once, in AcceptClose, with the value that closed the wizard.
        /// </summary>
        private readonly TaskCompletionSource<bool?> _taskCompletion;
        protected readonly IEventAggregator EventAggregator;
        public readonly IWindowManager WindowManager;
        /// <summary>
        /// The top of the stack is the active sequence, and nested sequences are pushed on top of
        /// the one that started them.
        /// </summary>
        private readonly Stack<WizardSequence> _sequences = new Stack<WizardSequence>();
        /// <summary>
        /// One source for the wizard's lifetime, exposed through CancellationSource and
        /// Cancellation.
        /// </summary>
        private readonly CancellationTokenSource _cancellationSource = new CancellationTokenSource();
        private DialogViewModel _overlay;
        private bool _isBusy;
        private TaskBarProgressViewModel _progress;

        protected WizardViewModel(TModel model, IEventAggregator eventAggregator, IWindowManager windowManager)
        {
            Model = model;
            EventAggregator = eventAggregator;
            WindowManager = windowManager;
            // The wizard subscribes on the publishing thread, so HandleAsync runs on whatever
            // thread the sequence result was published from.
            EventAggregator.SubscribeOnPublishedThread(this);
            Progress = new TaskBarProgressViewModel();
            _taskCompletion = new TaskCompletionSource<bool?>();
        }
        /// <summary>
        /// The result is true when the wizard closes after a completed run, false on a cancelled or
        /// failed one, and null when closed without a result.
        /// </summary>
        public Task<bool?> Task => _taskCompletion.Task;

        
        protected TModel Model { get; private set; }
        /// <summary>
        /// Null when no sequence has been added yet or when all of them have finished.
        /// </summary>
        private WizardSequence ActiveSequence => _sequences.Count > 0 ? _sequences.Peek() : null;

        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public void ShowOverlay(DialogViewModel overlay)
        {
            Overlay = overlay;
        }

        public void HideOverlay()
        {
            Overlay = null;
        }

        public DialogViewModel Overlay
        {
            get { return _overlay;  }
            set
            {
                if (value == _overlay)
                    return;
                _overlay = value;
                NotifyOfPropertyChange(() => Overlay);
                NotifyOfPropertyChange(() => IsOverlayVisible);
                NotifyOfPropertyChange(() => PageNavigationMode);
                NotifyOfPropertyChange(() => OverlayNavigationMode);
            }
        }

        public bool IsOverlayVisible => Overlay != null;

        /// <summary>
        /// While an overlay is shown, the page becomes a single keyboard stop and the overlay
        /// allows continuous navigation. The roles swap back when the overlay is cleared.
        /// </summary>
        public System.Windows.Input.KeyboardNavigationMode PageNavigationMode =>
            IsOverlayVisible ? System.Windows.Input.KeyboardNavigationMode.Once : System.Windows.Input.KeyboardNavigationMode.Continue;

        public System.Windows.Input.KeyboardNavigationMode OverlayNavigationMode =>
            IsOverlayVisible ? System.Windows.Input.KeyboardNavigationMode.Continue : System.Windows.Input.KeyboardNavigationMode.Once;

        /// <summary>
        /// This and RunSequence differ only in the flag passed to WizardSequence. Both push the new
        /// sequence and activate its current step at once.
        /// </summary>
        public WizardSequence AddSequence(params IWizardStepViewModel[] steps)
        {
            var seq = new WizardSequence(steps, EventAggregator, false);
            _sequences.Push(seq);
            ActivateSequence();
            return seq;
        }

        public WizardSequence RunSequence(params IWizardStepViewModel[] steps)
        {
            var seq = new WizardSequence(steps, EventAggregator, true);
            _sequences.Push(seq);
            ActivateSequence();
            return seq;
        }
        
        /// <summary>
        /// Ignores results from any sender other than the topmost sequence. The lock serializes
        /// stack changes with the background Continue.
        /// </summary>
        public async Task HandleAsync(WizardSequenceResultEvent message, CancellationToken cancellationToken)
        {
            lock (this)
            {
                if (message.Sender == ActiveSequence)
                {
                    var seq = _sequences.Pop();
                    if (ActiveSequence == null)
                    {
                        // The last sequence has finished, so the wizard closes. It passes true
                        // only for WizardResult.Completed, and any other result takes the cancel
                        // path in TryCloseAsync.
                        TryCloseAsync(message.Result == WizardResult.Completed);
                    }
                    else
                    {
                        // Continue is called on the parent sequence only when the child completed
                        // and does not return to its original step. Either way, the parent's
                        // current step is then activated.
                        if (message.Result == WizardResult.Completed && !seq.ReturnToOriginalStep && ActiveSequence.Continue())
                        {
                            ActivateItemAsync(ActiveSequence.ActiveItem, cancellationToken);
                        }
                        else
                        {
                            ActivateItemAsync(ActiveSequence.ActiveItem, cancellationToken);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A close that is not an explicit success first asks the active step to Cancel. If the
        /// step returns false, the wizard stays open and the task is not completed.
        /// </summary>
        public override async Task TryCloseAsync(bool? dialogResult = null)
        {
            if (dialogResult != true)
            {
                var activeSequence = ActiveSequence;
                if (activeSequence != null)
                {
                    if (!activeSequence.ActiveItem.Cancel())
                    {
                        return;
                    }
                }
            }
            AcceptClose(dialogResult);
        }

        public void AcceptClose(bool? dialogResult = null)
        {
            Logger.Debug("Closing Wizard: {0}", dialogResult);

            // TaskCompletionSource.SetResult throws on a second call, so AcceptClose may run only
            // once per wizard.
            _taskCompletion.SetResult(dialogResult);
            base.TryCloseAsync();
        }

        public CancellationTokenSource CancellationSource => _cancellationSource;
        public CancellationToken Cancellation => _cancellationSource.Token;

        /// <summary>
        /// The stack must hold at least the first sequence, which is rewound to its first step.
        /// Every nested sequence and any overlay are discarded.
        /// </summary>
        protected virtual async void RestartWizard()
        {
            // Remove dialog if running
            Overlay = null;

            // Remove all sequences except the first
            while (_sequences.Count > 1)
            {
                _sequences.Pop();
            }

            ActiveSequence.ActiveItemIndex = 0;
            await ActivateItemAsync(ActiveSequence.ActiveItem);
            Refresh();
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (value == _isBusy)
                    return;
                _isBusy = value;
                NotifyOfPropertyChange(() => IsBusy);
                OnIsBusyChanged();
            }
        }

        /// <summary>
        /// Both navigation flags include !IsBusy, so they must be re-evaluated whenever IsBusy
        /// changes.
        /// </summary>
        protected virtual void OnIsBusyChanged()
        {
            NotifyOfPropertyChange(() => CanGoBack);
            NotifyOfPropertyChange(() => CanContinue);
        }

        /// <summary>
        /// The PropertyChanged handler moves from the old step to the new one. Re-activating the
        /// same step leaves its single subscription in place, so the handler is never attached
        /// twice.
        /// </summary>
        public override async Task ActivateItemAsync(IWizardStepViewModel item, CancellationToken cancellationToken = new())
        {
            var oldActiveItem = ActiveItem;
            if (oldActiveItem != null && oldActiveItem != item)
            {
                oldActiveItem.PropertyChanged -= OnActiveItemPropertyChanged;
            }

            await base.ActivateItemAsync(item, cancellationToken);

            if (oldActiveItem != item)
            {
                item.PropertyChanged += OnActiveItemPropertyChanged;
            }
        }

        public TaskBarProgressViewModel Progress
        {
            get => _progress;
            set
            {
                if (value == _progress)
                    return;
                _progress = value;
                NotifyOfPropertyChange(() => Progress);
            }
        }
        
        /// <summary>
        /// Any property change on the active step refreshes every binding, so values such as
        /// CanContinue and ContinuationLabel follow the step.
        /// </summary>
        private void OnActiveItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Refresh();
        }

        public string ContinuationLabel => ActiveItem?.ContinueAction;

        /// <summary>
        /// Runs on a worker thread. With an overlay shown, this accepts the overlay and does not
        /// move the page. Otherwise the step changes only when the sequence's Continue returns
        /// true.
        /// </summary>
        public void Continue()
        {
            ExecuteAsync(() =>
            {
                if (Overlay != null)
                {
                    lock (this)
                    {
                        Overlay.Accept();
                    }
                }
                else
                {
                    try
                    {
                        lock (this)
                        {
                            if (ActiveSequence?.Continue() == true)
                            {
                                ActivateSequence();
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.Warn(exception, "Error navigating forward");

                        // In auto-publish mode nobody can answer a message box, so the error is
                        // logged and the wizard closes with false.
                        if (AutoPublish.Config != null)
                        {
                            Logger.Error($"AutoPublish: exception: {exception}");
                            AcceptClose(false);
                        }
                        else
                        {
                            var actual = exception.ToFriendly();
                            System.Windows.MessageBox.Show("Error navigating forward - " + actual.Message);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// IsBusy is reset in finally, so navigation is re-enabled even if the action throws. The
        /// method is async void, so callers cannot await it.
        /// </summary>
        protected async void ExecuteAsync(Action action)
        {
            IsBusy = true;
            try
            {
                await System.Threading.Tasks.Task.Run(action);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Does nothing when the stack is empty.
        /// </summary>
        private async void ActivateSequence()
        {
            if (ActiveSequence != null)
            {
                await ActivateItemAsync(ActiveSequence.ActiveItem);
            }
        }

        public async void GoBack()
        {
            ExecuteAsync(() =>
            {
                try
                {
                    if (ActiveSequence?.GoBack() == true)
                    {
                        ActivateSequence();
                    }
                }
                catch (Exception exception)
                {
                    Logger.Warn(exception, "Error navigating back");
                    var actual = exception.ToFriendly();
                    System.Windows.MessageBox.Show("Error navigating back - " + actual.Message);
                }
            });
        }

        /// <summary>
        /// While an overlay is shown, only its CanAccept matters, and IsBusy is not consulted.
        /// Otherwise an active step that allows continuing and an idle wizard are both required.
        /// </summary>
        public bool CanContinue => Overlay != null ? Overlay.CanAccept : ActiveItem != null && ActiveItem.CanContinue && !IsBusy;

        public bool CanGoBack => ActiveItem != null && ActiveItem.CanGoBack && !IsBusy;
    }
}
