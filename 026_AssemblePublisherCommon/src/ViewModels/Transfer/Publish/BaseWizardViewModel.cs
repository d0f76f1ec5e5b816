/*
 * Base view model for publish wizards. Subclasses supply the ordered steps, and InitSequence
 * registers them. The three flags set on the wizard are handed to each per-model publish view
 * model when it is created.
 */
using System.Collections.Generic;
using System.Linq;
using Assemble.Publisher.Common.Models.Publish;
using Caliburn.Micro;

namespace Assemble.Publisher.Common.ViewModels.Transfer.Publish
{
    public class WizardStepsBuilder
    {
        private readonly List<IWizardStepViewModel> _wizardSteps = new List<IWizardStepViewModel>();

        public WizardStepsBuilder AddStep(IWizardStepViewModel step)
        {
            return this;
        }

        public WizardStepsBuilder AddStep(System.Func<IWizardStepViewModel> stepCreator)
        {
            return this;
        }

        public ICollection<IWizardStepViewModel> Steps
        {
            get { return _wizardSteps; }
        }
    }

    public abstract class BaseWizardViewModel : TransferWizardViewModel<PublishModel>, ICanSkipDetailItems, ICanEvaluateBlockInserts, ICanIgnoreElementTransform
    {
        public bool SkipDetailItems { get; set; }
        public bool EvaluateBlockInserts { get; set; }
        public bool IgnoreElementTransform { get; set; }

        /// <summary>
        /// The default chain creates a private event aggregator and a PublisherWindowManager, so
        /// the dialog gets that manager's ownership and centering behavior.
        /// </summary>
        protected BaseWizardViewModel(PublishModel publishModel) : this(publishModel, new EventAggregator(), new PublisherWindowManager()) { }

        protected BaseWizardViewModel(PublishModel publishModel, IEventAggregator eventAggregator, IWindowManager windowManager)
            : base(publishModel, eventAggregator, windowManager) {
            DisplayName = "Publish";
        }

        protected abstract IEnumerable<IWizardStepViewModel> BuildSteps();

        /// <summary>
        /// Must run before the dialog is shown, as PublishWizard does, so the sequence holds the
        /// steps from BuildSteps.
        /// </summary>
        public void InitSequence() {
           AddSequence(BuildSteps().ToArray());
        }

        protected override string HelpUrl
        {
            get { return "https://help.example/view/ASSEMBLEPRODUCTS/ENU/?guid=Add_NW_Publisher"; }
        }

        /// <summary>
        /// Only selected associations count, grouped by their model and ordered by model name. For
        /// example, A and B selected for model X and C unselected for Y yield one view model for X
        /// holding A and B.
        /// </summary>
        public override IEnumerable<ModelProcessViewModel> CreateProcessingViewModels(List<ModelAssociation> models)
        {
            // The query is lazy, so each enumeration builds new view models that read the flag
            // values current at that moment.
            return from association in models.Where(m => m.IsSelected)
                   group association by association.AssembleModel into groupedModel
                   orderby groupedModel.Key.ModelName
                   select new ModelPublishViewModel(groupedModel, EventAggregator)
                   {
                       // The bools are copied by value, so later changes on the wizard do not
                       // reach view models already built.
                       SkipDetailItems = SkipDetailItems,
                       EvaluateBlockInserts = EvaluateBlockInserts,
                       IgnoreElementTransform = IgnoreElementTransform
                   };
        }
    }
}
