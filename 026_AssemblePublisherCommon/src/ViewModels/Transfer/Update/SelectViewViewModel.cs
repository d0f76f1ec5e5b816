/*
 * Wizard step for choosing which view to sync. Every activation rebuilds the list from the model's
 * GetAssembleViews, wrapping each view in a ViewSelectionViewModel. The step is skipped when the
 * sync type is Model. Otherwise Continue checks the required selection and copies the chosen view
 * into the shared model, where the update view model's Initialize reads it for view syncs.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Domain.Entities.Sync;
using Assemble.Dto.Contracts;
using Assemble.Public.Data.Projects;
using Assemble.Publisher.Common.Models.Update;
using Caliburn.Micro;

namespace Assemble.Publisher.Common.ViewModels.Transfer.Update
{
    public class SelectViewViewModel : TransferStepViewModel<IUpdateSourceModel>
    {
        private BindableCollection<ViewSelectionViewModel> _assembleViews;
        private ViewSelectionViewModel _selectedAssembleView;

        public SelectViewViewModel(IUpdateSourceModel model, ITransferWizardViewModel wizard) : base(model, wizard)
        {
            ProjectLinkVisible = "Hidden";
            DisplayName = "Select view to synchronize";
        }

        /// <summary>
        /// Validation reports "Select a view" while nothing is selected.
        /// </summary>
        [Required(ErrorMessage = "Select a view")]
        public ViewSelectionViewModel SelectedAssembleView
        {
            get => _selectedAssembleView;
            set
            {
                if (Equals(value, _selectedAssembleView)) return;
                _selectedAssembleView = value;
                NotifyOfPropertyChange(() => SelectedAssembleView);
            }
        }

        public BindableCollection<ViewSelectionViewModel> AssembleViews
        {
            get => _assembleViews;
            set
            {
                if (Equals(value, _assembleViews)) return;
                _assembleViews = value;
                NotifyOfPropertyChange(() => AssembleViews);
                // Also raises a change notice named View, so bindings on that name refresh when
                // the list is replaced.
                NotifyOfPropertyChange(() => Model.View);
            }
        }

        public override bool CanSkip => Model.SyncType == SyncType.Model;

        protected override async Task OnActivateAsync(CancellationToken cancellationToken)
        {
            // The list is reloaded before base activation on every visit, so returning after
            // changing earlier choices shows current views.
            UpdateViews();
            await base.OnActivateAsync(cancellationToken);
        }

        private void UpdateViews()
        {
            var views = Model.GetAssembleViews().Select(x => new ViewSelectionViewModel(x));
            AssembleViews = new BindableCollection<ViewSelectionViewModel>(views);
        }

        public override bool Continue()
        {
            // Model syncs need no view, so the step passes without validation and Model.View is
            // left unchanged.
            if (CanSkip) {
                return true;
            }
            
            Validate();

            if (HasErrors) {
                return false;
            }

            // Reached only with a selection, because Validate flags an empty one as an error.
            Model.View = SelectedAssembleView.AssembleView;
            return true;
        }
    }
}
