using System.Collections.Generic;
using System.Linq;
using Assemble.Publisher.Common.Models.Publish;
using Caliburn.Micro;

namespace Assemble.Publisher.Common.ViewModels.Transfer.Publish
{
    /// <summary>
    /// The publish wizard: server, project, sheets (when a document offers them), models, version
    /// name, processing. Built by the bootstrapper's container, or directly by a host that then
    /// calls InitSequence through PublishWizard.
    /// </summary>
    public class PublishWizardViewModel : BaseWizardViewModel
    {
        public PublishWizardViewModel(PublishModel publishModel) : base(publishModel)
        {
        }

        public PublishWizardViewModel(PublishModel publishModel, IEventAggregator eventAggregator, IWindowManager windowManager)
            : base(publishModel, eventAggregator, windowManager)
        {
            InitSequence();
        }

        protected override IEnumerable<IWizardStepViewModel> BuildSteps()
        {
            yield return new SelectServerViewModel(Model, this, EventAggregator);
            yield return new SelectProjectViewModel(Model, this, EventAggregator, true);
            var document = Model.ModelAssociations.Select(m => m.Document).OfType<ISheetsProvider>().FirstOrDefault();
            if (document != null)
            {
                yield return new SelectSheetsViewModel(Model, this, (Assemble.Dto.Contracts.Interfaces.IDocument)document, document.SheetsSelection);
            }
            yield return new SelectModelsViewModel(Model, this, EventAggregator, true);
            yield return new SpecifyRevisionViewModel(Model, this);
            yield return new ProcessingViewModel(Model, this, EventAggregator);
        }
    }
}
