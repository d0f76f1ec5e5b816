/*
 * Base for a single wizard step that binds to a model and holds its owning wizard. It supplies
 * default button captions and permissive defaults for skipping, continuing and going back, leaving
 * only Continue for derived steps to implement. WizardSequence reads these members to decide how
 * to move between steps.
 */
using Caliburn.Micro;
using System.Linq.Expressions;

namespace Assemble.Publisher.Common.ViewModels
{
    public abstract class WizardStepViewModel<TModel, TWizard> : ScreenViewModel<TModel>, IWizardStepViewModel
        where TModel : class
        where TWizard : IWizardViewModel
    {
        private string _continueAction;
        private string _backAction;

        public abstract bool Continue();

        /// <summary>
        /// ContinueAction is set before Wizard is assigned, so an UpdateWizard override runs here
        /// while Wizard still holds its default value.
        /// </summary>
        protected WizardStepViewModel(TModel model, TWizard wizard) : base(model)
        {
            ContinueAction = "Continue";
            BackAction = "Back";
            Wizard = wizard;
        }
        public string ProjectLinkVisible { get; set; }

        public string ContinueAction
        {
            get => _continueAction;
            set
            {
                if (value == _continueAction)
                    return;

                _continueAction = value;
                UpdateWizard();
            }
        }

        public string BackAction
        {
            get => _backAction;
            set
            {
                if (value == _backAction)
                    return;

                _backAction = value;
                NotifyOfPropertyChange(() => BackAction);
            }
        }

        /// <summary>
        /// Changing ContinueAction announces the captions and CanContinue together; overrides can
        /// add other properties to refresh when the caption changes.
        /// </summary>
        protected virtual void UpdateWizard()
        {
            NotifyOfPropertyChange(() => ContinueAction);
            NotifyOfPropertyChange(() => BackAction);
            NotifyOfPropertyChange(() => CanContinue);
        }

        public virtual bool CanSkip => false;

        public virtual bool CanContinue => true;

        public virtual bool CanGoBack => true;

        protected TWizard Wizard { get; private set; }

        public virtual bool GoBack()
        {
            return true;
        }

        public virtual bool Cancel()
        {
            return true;
        }
    }
}
