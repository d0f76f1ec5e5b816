/*
 * Opens a publish wizard: it initializes the host executor with a WPF executor once per process,
 * then builds the view model's step sequence, then shows it as a dialog. It does not wait for the
 * dialog task, so it returns without waiting for the dialog to close.
 */
using Assemble.Publisher.Common.Threading;
using Assemble.Publisher.Common.ViewModels.Transfer.Publish;

namespace Assemble.Publisher.Common
{
    public class PublishWizard
    {
        public void LaunchPublisher(BaseWizardViewModel viewModel) {
            if (!HostExecute.IsInitialized) {
                HostExecute.Initialize(new WpfExecutor());
            }

            viewModel.InitSequence();
            viewModel.WindowManager.ShowDialogAsync(viewModel);
        }
    }
}
