/*
 * Wizard step where the user picks the sync type and the view sync type. Both properties read and
 * write straight through to the shared IUpdateSourceModel, so the choices reach later steps
 * without copying. Continue always returns true, so every combination is accepted.
 */
using System.ComponentModel.DataAnnotations;
using Assemble.Domain.Entities.Sync;
using Assemble.Dto.Contracts;
using Assemble.Public.Data.Projects;
using Assemble.Publisher.Common.Models.Update;
using Caliburn.Micro;

namespace Assemble.Publisher.Common.ViewModels.Transfer.Update
{
    public class SelectUpdateTypeViewModel : TransferStepViewModel<IUpdateSourceModel>
    {
        public SelectUpdateTypeViewModel(IUpdateSourceModel model, ITransferWizardViewModel wizard) : base(model, wizard)
        {
            ProjectLinkVisible = "Hidden";
            DisplayName = "Select update type";
        }

        public SyncType SyncType
        {
            get => Model.SyncType;
            set
            {
                // Writes only when the value changes, so change notices fire only for real
                // changes.
                if (value == Model.SyncType) return;
                Model.SyncType = value;
                NotifyOfPropertyChange(() => SyncType);
            }
        }

        public SyncFromViewType ViewSyncType
        {
            get => Model.ViewSyncType;
            set
            {
                // Same pattern as SyncType, for the view sync type.
                if (value == Model.ViewSyncType) return;
                Model.ViewSyncType = value;
                NotifyOfPropertyChange(() => ViewSyncType);
            }
        }

        public override bool Continue()
        {
            return true;
        }
    }
}
