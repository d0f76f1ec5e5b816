/*
 * Fixes the wizard type of WizardStepViewModel to ITransferWizardViewModel for transfer steps; it
 * adds nothing else.
 */
namespace Assemble.Publisher.Common.ViewModels.Transfer
{
    using Assemble.Publisher.Common.Interfaces;
    using Caliburn.Micro;

    public abstract class TransferStepViewModel<TModel> :
        WizardStepViewModel<TModel, ITransferWizardViewModel>
        where TModel : class
    {
        protected TransferStepViewModel(TModel model, ITransferWizardViewModel wizard) 
            : base(model, wizard)
        {
        }
    }
}
