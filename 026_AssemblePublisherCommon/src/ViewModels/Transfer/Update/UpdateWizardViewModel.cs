/*
 * Builds the sync wizard from six steps in fixed order: server, project, models, update type, view
 * and processing, all sharing the one UpdateModel. The processing step gets one
 * ModelUpdateViewModel for each model, built from the selected associations grouped by their
 * AssembleModel and sorted by model name.
 */
using System.Collections.Generic;
using System.Linq;
using Assemble.Dto.Contracts;
using Assemble.Public.Data.Projects;
using Assemble.Publisher.Common.Models.Publish;
using Assemble.Publisher.Common.Models.Update;
using Assemble.Publisher.Common.ViewModels.Transfer;
using Assemble.Publisher.Common.ViewModels.Transfer.Update;
using Caliburn.Micro;

namespace Assemble.Publisher.Common.ViewModels.Transfer.Update
{
    public class UpdateWizardViewModel : TransferWizardViewModel<UpdateModel>
    {
        public UpdateWizardViewModel(UpdateModel model, IEventAggregator eventAggregator, IWindowManager windowManager) :
            base(model, eventAggregator, windowManager)
        {
            var steps = new IWizardStepViewModel[]
            {
                new SelectServerViewModel(Model, this, eventAggregator), 
                new SelectProjectViewModel(Model, this, eventAggregator, false),
                new SelectModelsViewModel(Model, this, eventAggregator, false),
                new SelectUpdateTypeViewModel(Model, this),
                new SelectViewViewModel(Model, this),
                new ProcessingViewModel(Model, this, eventAggregator)
            };

            // Order matters: the view step's CanSkip reads the SyncType chosen in the step before
            // it.
            AddSequence(steps);
            DisplayName = "Sync";
        }

        /// <summary>
        /// Opened by ShowHelp in the base wizard.
        /// </summary>
        protected override string HelpUrl => "https://help.autodesk.com/view/ASSEMBLEPRODUCTS/ENU/?guid=Sync_to_Revit";

        public override IEnumerable<ModelProcessViewModel> CreateProcessingViewModels(List<ModelAssociation> models)
        {
            // Group by model
            return from m in models
                group m by m.AssembleModel into g
                orderby g.Key.ModelName
                select new ModelUpdateViewModel(g, EventAggregator);
        }
    }
}
