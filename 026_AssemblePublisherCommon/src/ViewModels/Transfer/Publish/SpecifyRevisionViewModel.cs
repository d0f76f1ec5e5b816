/*
 * Wizard step where the user names the version to publish. Name and comment are written straight
 * through to the PublishModel. Continue is allowed only when the name holds text that is not
 * whitespace. The list of earlier version names is recomputed from the selected associations on
 * each read and announced on activation. When the automated-publish configuration supplies a
 * version name, activation fills in the name and comment and advances the wizard without user
 * input.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Publisher.Common.Models.Publish;

namespace Assemble.Publisher.Common.ViewModels.Transfer.Publish
{
    /// <summary>
    /// Wizard step naming the version to publish, listing the versions the chosen models already
    /// have. An automated publish takes the name and comment from its configuration.
    /// </summary>
    public class SpecifyRevisionViewModel : TransferStepViewModel<PublishModel>
    {
        public SpecifyRevisionViewModel(PublishModel model, ITransferWizardViewModel wizard) : base(model, wizard)
        {
            DisplayName = "Name this version";
            ContinueAction = "Publish";
            ProjectLinkVisible = "Hidden";
        }

        public string RevisionName
        {
            get => Model.RevisionName;
            set
            {
                if (value == Model.RevisionName) return;
                Model.RevisionName = value;
                NotifyOfPropertyChange(() => RevisionName);
                // CanContinue depends on the name, so the wizard is told after every change. The
                // comment setter below skips this because no condition reads the comment.
                UpdateWizard();
            }
        }

        public string RevisionComment
        {
            get => Model.RevisionComment;
            set
            {
                if (value == Model.RevisionComment) return;
                Model.RevisionComment = value;
                NotifyOfPropertyChange(() => RevisionComment);
            }
        }

        /// <summary>
        /// Distinct removes duplicate models, so two selected associations that point at the same
        /// server model list its versions once. Names come out newest first by creation date.
        /// </summary>
        public IEnumerable<string> PreviousVersions => Model.ModelAssociations
            .Where(a => a.IsSelected && a.AssembleModel?.Versions != null)
            .Select(a => a.AssembleModel).Distinct()
            .SelectMany(m => m.Versions)
            .OrderByDescending(v => v.CreatedDate)
            .Select(v => v.ModelVersionName);

        /// <summary>
        /// Example: "  " or an empty string blocks Continue, while "Rev A" allows it.
        /// </summary>
        public override bool CanContinue => !string.IsNullOrWhiteSpace(RevisionName);

        public override bool Continue()
        {
            return CanContinue;
        }

        protected override async Task OnActivateAsync(CancellationToken cancellationToken)
        {
            await base.OnActivateAsync(cancellationToken);
            // Computed on each read and not tied to selection changes, so it is announced here to
            // pick up choices made on earlier steps.
            NotifyOfPropertyChange(() => PreviousVersions);
            if (AutoPublish.Config?.ModelVersionName != null)
            {
                // Set through the property setters so the wizard is notified before Continue is
                // called.
                RevisionName = AutoPublish.Config.ModelVersionName;
                RevisionComment = AutoPublish.Config.ModelVersionComment;
                Wizard.Continue();
            }
        }
    }
}
