/*
 * Drives an ordered list of wizard steps by index. Continue asks the active step to proceed, then
 * advances past any following steps that may be skipped and that continue on their own, and
 * publishes a Completed event when the last step is left. GoBack steps back or, when going back is
 * not allowed, publishes Cancelled. Exceptions thrown by steps are logged and reported as false.
 */
using Assemble.Publisher.Common.Events;
using Caliburn.Micro;
using NLog;
using LogManager = NLog.LogManager;
using System;
using System.Collections.Generic;

namespace Assemble.Publisher.Common.ViewModels
{
    public class WizardSequence
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly IEventAggregator _eventAggregator;
        private readonly List<IWizardStepViewModel> _steps = new List<IWizardStepViewModel>();

        public WizardSequence(IEnumerable<IWizardStepViewModel> steps, IEventAggregator eventAggregator, bool returnToOriginalStep = false)
        {
            if (steps == null)
                throw new ArgumentNullException("steps");

            _steps = new List<IWizardStepViewModel>(steps);
            _eventAggregator = eventAggregator;
            ReturnToOriginalStep = returnToOriginalStep;
        }

        public bool ReturnToOriginalStep { get; private set; }

        public IWizardStepViewModel ActiveItem => _steps[ActiveItemIndex];

        public int ActiveItemIndex { get; set; }

        public bool Continue()
        {
            if (!CanContinue)
            {
                return false;
            }

            try
            {
                // The loop below never auto-skips the final step. With four steps and step 0
                // active, if steps 1 and 2 can skip and continue, idx ends at 3 and step 3 becomes
                // active; a skippable step that refuses stops the walk on itself.
                if (ActiveItem.Continue())
                {
                    var idx = ActiveItemIndex + 1;
                    while (idx < _steps.Count - 1 && _steps[idx].CanSkip)
                    {
                        if (_steps[idx].CanContinue && _steps[idx].Continue())
                        {
                            idx++;
                        }
                        else
                        {
                            break;
                        }
                    }

                    // idx passes the last index only when the active step was already the last
                    // one, which is how leaving the final step completes the wizard.
                    if (idx > _steps.Count - 1)
                    {
                        _eventAggregator.PublishOnCurrentThreadAsync(new WizardSequenceResultEvent(this, WizardResult.Completed));
                        return true;
                    }

                    ActiveItemIndex = idx;
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Logger.Warn("Error continuing from: {0} - {1}", ActiveItem.GetType().Name, ex);
                return false;
            }
        }

        public bool IsLastStep => ActiveItemIndex == _steps.Count - 1;

        public bool CanContinue => ActiveItem.CanContinue;

        public bool GoBack()
        {
            try
            {
                // Going back is refused on the first step or when the step's CanGoBack is false;
                // in that case the wizard is cancelled instead, and the method still returns true.
                if (CanGoBack)
                {
                    if (ActiveItem.GoBack())
                        ActiveItemIndex -= 1;
                }
                else
                {
                    _eventAggregator.PublishOnCurrentThreadAsync(new WizardSequenceResultEvent(this, WizardResult.Cancelled));
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warn("Error going back from: {0} - {1}", ActiveItem.GetType().Name, ex);
                return false;
            }
        }

        public bool CanGoBack => ActiveItemIndex > 0 && ActiveItem.CanGoBack;

        public string ContinueText => ActiveItem.ContinueAction;
    }
}
