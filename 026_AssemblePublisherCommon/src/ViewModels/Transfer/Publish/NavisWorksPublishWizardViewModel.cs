/*
 * Builds the ordered steps of a publish wizard: server, project, an optional sheet selection,
 * models, revision, then processing. The steps are yielded lazily, so whether the sheet step
 * appears depends on the model associations at the time the sequence is enumerated.
 */
using Assemble.Publisher.Common.Models;
using Assemble.Publisher.Common.Models.Publish;
using System.Collections.Generic;
using System.Linq;

namespace Assemble.Publisher.Common.ViewModels.Transfer.Publish
{
    public class NavisWorksPublishWizardViewModel : BaseWizardViewModel
    {
        public NavisWorksPublishWizardViewModel(PublishModel publishModel
        )
            : base(publishModel)
        {
        }

        protected override IEnumerable<IWizardStepViewModel> BuildSteps()
        {
            yield return new SelectServerViewModel(this.Model, this, this.EventAggregator);
            yield return new SelectProjectViewModel(this.Model, this, this.EventAggregator, true);

            // if we have any ISheetsProvider then add the sheet selection step
            var document = this.Model.ModelAssociations.FirstOrDefault(m => m.Document is ISheetsProvider);
            // Only the first association whose document provides sheets gets a step, so at most
            // one sheet step is added.
            if (document != null)
            {
				// This cast cannot be null, because the filter above already matched this type.
				var provider = document.Document as ISheetsProvider;
				yield return new SelectSheetsViewModel(this.Model, this, document.Document, provider.SheetsSelection);
            }

            yield return new SelectModelsViewModel(this.Model, this, this.EventAggregator, true);
            yield return new SpecifyRevisionViewModel(this.Model, this);
            yield return new ProcessingViewModel(this.Model, this, this.EventAggregator);
        }
    }
}
