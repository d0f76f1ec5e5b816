/*
 * Contracts that tie wizard steps to the wizard. A step reports whether Continue, Back and Skip
 * are available and gives the label of its Continue button. It answers Continue, GoBack and Cancel
 * with a bool. The wizard provides navigation, overlay dialogs, step sequences, a shared
 * cancellation source and taskbar progress.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Assemble.Publisher.Common.Models.Publish;
using Assemble.Publisher.Common.ViewModels.Transfer;

namespace Assemble.Publisher.Common.ViewModels
{
    public interface IWizardStepViewModel : INotifyPropertyChanged
    {
        bool CanContinue { get; }
        bool CanGoBack { get; }
        bool CanSkip { get; }
        string ContinueAction { get; }
        bool Continue();
        bool GoBack();
        bool Cancel();
    }

    public interface IWizardViewModel
    {
        void Continue();
        void AcceptClose(bool? dialogResult = null);
        void ShowOverlay(DialogViewModel overlay);
        void HideOverlay();
        WizardSequence AddSequence(params IWizardStepViewModel[] steps);
        /// <summary>
        /// Shared by all steps. ProcessingViewModel cancels it when cancelled before finishing, and
        /// passes its token to every item.
        /// </summary>
        CancellationTokenSource CancellationSource { get; }
        TaskBarProgressViewModel Progress { get; }
    }

    public interface ITransferWizardViewModel : IWizardViewModel
    {
        bool IsAdministrator { get; }
        string DisplayName { get; }
        IEnumerable<ModelProcessViewModel> CreateProcessingViewModels(List<ModelAssociation> models);
    }

    public interface IProgressViewModel
    {
        int ProgressValue { get; }
        int ProgressMaximum { get; }
    }

    public interface IViewModel<out TModel>
    {
        TModel Model { get; }
    }
}
