/*
 * A wizard step that pairs each local document association with a target model picked from the
 * selected project's models, and holds the mesh detail and visibility options for the transfer. On
 * every activation it refreshes the project's models, reconciles the persistent AssembleModels
 * list by id, and rebuilds one selection row per association from that same list. Picking the
 * create-new prompt in a row opens a creation overlay. The result comes back as a dialog event
 * through the event aggregator, is matched to the overlay that opened it, and is inserted into
 * that row. When an auto-publish configuration names a model, activation selects or creates it and
 * advances the wizard without user input.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Public.Data.Projects;
using Assemble.Publisher.Common.Models.Publish;
using Caliburn.Micro;
using NLog;
using LogManager = NLog.LogManager;

namespace Assemble.Publisher.Common.ViewModels.Transfer;

public class SelectModelsViewModel : TransferStepViewModel<IModelsModel>, IHandle<Events.DialogResult<Model>>
{
    #region Logging

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    #endregion Logging

    #region Fields

    private readonly IEventAggregator _eventAggregator;
    /// <summary>
    /// Candidate target models. The list is kept across activations and reconciled rather than
    /// replaced, and it holds the create-new prompt at index 0 when creation is allowed.
    /// </summary>
    private BindableCollection<Model> _assembleModels;
    private BindableCollection<ModelSelectionViewModel> _models;
    /// <summary>
    /// The create-model overlay currently open, or null. HandleAsync uses it as the expected sender
    /// of the dialog result.
    /// </summary>
    private CreateModelViewModel _overlayViewModel;
    private readonly bool _isPublishMode;

    #endregion fields

    public SelectModelsViewModel(IModelsModel model, ITransferWizardViewModel wizard, IEventAggregator eventAggregator, bool isPublishMode)
        : base(model, wizard)
    {
        Models = new BindableCollection<ModelSelectionViewModel>();
        AssembleModels = new BindableCollection<Model>();
        _eventAggregator = eventAggregator;
        // Subscribing is what lets dialog results from the create-model overlay reach HandleAsync.
        _eventAggregator.SubscribeOnPublishedThread(this);
        _isPublishMode = isPublishMode;
        DisplayName = "Select models";
        ProjectLinkVisible = "Hidden";
        // Include-hidden-properties starts switched on whenever this step is constructed.
        model.ApplyIncludeHiddenProperties = true;
    }

    #region Properties

    /// <summary>
    /// Creation is offered only in publish mode. This decides whether the create-new prompt is
    /// inserted and whether auto-publish may create a missing model.
    /// </summary>
    public bool CanCreateModel => _isPublishMode;
    public string Image => Model.GetProjectThumbnailUrl(Model.SelectedAssembleProject);

    public BindableCollection<Model> AssembleModels
    {
        get => _assembleModels;
        set
        {
            if (Equals(value, _assembleModels)) return;
            _assembleModels = value;
            NotifyOfPropertyChange(() => AssembleModels);
        }
    }

    public bool ApplyVisibilityOverrides
    {
        get => Model.ApplyVisibilityOverrides;
        set
        {
            if (value == Model.ApplyVisibilityOverrides) return;
            Model.ApplyVisibilityOverrides = value;
            NotifyOfPropertyChange(() => ApplyVisibilityOverrides);
        }
    }

    public bool ApplyIncludeHiddenProperties
    {
        get => Model.ApplyIncludeHiddenProperties;
        set
        {
            if (value == Model.ApplyIncludeHiddenProperties) return;
            Model.ApplyIncludeHiddenProperties = value;
            NotifyOfPropertyChange(() => ApplyIncludeHiddenProperties);
        }
    }

    public bool FineMesh
    {
        get => Model.FineMesh;
        set
        {
            if (value == Model.FineMesh) return;
            Model.FineMesh = value;
            NotifyOfPropertyChange(() => FineMesh);

            // The three mesh setters act as a radio group: turning one on clears the other two and
            // notifies their bindings, while turning one off leaves all three off.
            if (Model.FineMesh)
            {
                Model.MediumMesh = false;
                Model.CoarseMesh = false;
                NotifyOfPropertyChange(() => MediumMesh);
                NotifyOfPropertyChange(() => CoarseMesh);
            }
        }
    }

    public bool MediumMesh
    {
        get => Model.MediumMesh;
        set
        {
            if (value == Model.MediumMesh) return;
            Model.MediumMesh = value;
            NotifyOfPropertyChange(() => MediumMesh);

            if (Model.MediumMesh)
            {
                Model.FineMesh = false;
                Model.CoarseMesh = false;
                NotifyOfPropertyChange(() => FineMesh);
                NotifyOfPropertyChange(() => CoarseMesh);
            }
        }
    }

    public bool CoarseMesh
    {
        get => Model.CoarseMesh;
        set
        {
            if (value == Model.CoarseMesh) return;
            Model.CoarseMesh = value;
            NotifyOfPropertyChange(() => CoarseMesh);

            if (Model.CoarseMesh)
            {
                Model.FineMesh = false;
                Model.MediumMesh = false;
                NotifyOfPropertyChange(() => FineMesh);
                NotifyOfPropertyChange(() => MediumMesh);
            }
        }
    }

    public bool CanApplyVisibilityOverrides => Model.CanApplyVisibilityOverrides;

    public BindableCollection<ModelSelectionViewModel> Models
    {
        get => _models;
        set
        {
            if (Equals(value, _models)) return;
            _models = value;
            NotifyOfPropertyChange(() => Models);
        }
    }

    public string Guidance
    {
        get
        {
            return Wizard is Publish.PublishWizardViewModel ? Strings.Publish_Model_Guidance : Strings.Update_Model_Guidance;
        }
    }

    #endregion Properties

    #region Protected Methods

    /// <summary>
    /// At least one row must be included, and every included row needs a model; excluded rows are
    /// ignored. Example: three rows with two included, one of them unselected, gives false; zero
    /// included also gives false.
    /// </summary>
    public override bool CanContinue => Models.Any(m => m.Include) && Models.Where(m => m.Include).All(m => m.IsModelSelected);

    public async Task HandleAsync(Events.DialogResult<Model> message, CancellationToken cancellationToken)
    {
        // Results from any other dialog are ignored, because the sender must be the overlay this
        // step opened.
        if (!Equals(message.Sender, _overlayViewModel)) return;

        var model = message.Value;
        // The target row is read before the overlay reference is cleared, since it is reachable
        // only through the overlay.
        var modelSelectionViewModel = _overlayViewModel.Target;

        Wizard.HideOverlay();
        _overlayViewModel = null;

        // A null value means the dialog was cancelled, so the row's selection is cleared rather
        // than left on the create-new prompt.
        if (model == null)
        {
            modelSelectionViewModel.SelectedAssembleModel = null;
            return;
        }

        model.Datasource = modelSelectionViewModel.Datasource.ToString();
        // Index 1 places the new model right after the create-new prompt, which sits at index 0
        // whenever an overlay can have been opened.
        modelSelectionViewModel.InsertAssembleModel(1, model);
        modelSelectionViewModel.SelectedAssembleModel = model;

        // Under auto-publish, the wizard moves on as soon as the model exists.
        if (AutoPublish.Config != null)
        {
            Logger.Info("AutoPublish: Model created");
            Wizard.Continue();
        }
    }

    protected override async Task OnActivateAsync(CancellationToken cancellationToken)
    {
        // Rows are rebuilt on every activation, and each association's previous selection is
        // cleared in ResetModels.
        UpdateModels();

        // The title is recomputed here because the wizard name and the selected project are only
        // known once the step is shown.
        DisplayName = "Select models to " + Wizard.DisplayName + " for " + Model.SelectedAssembleProject.ProjectName;
        await base.OnActivateAsync(cancellationToken);

        if (AutoPublish.Config != null && AutoPublish.Config.ModelName != null)
        {
            GetOrCreateModel();
        }
    }

    private void GetOrCreateModel()
    {
        Logger.Info("AutoPublish: Get or create model");
        if (AutoPublish.Config != null && AutoPublish.Config.ModelName != null)
        {
            // Each row looks for a model with the configured name. A match is selected and
            // Wizard.Continue is called for that row. Otherwise, if creation is allowed, the row's
            // first entry is selected and passed to OnModelSelectionChanged, which opens the
            // create overlay.
            foreach (ModelSelectionViewModel model in Models)
            {
                var existingModel = model.AssembleModels.FirstOrDefault(asm => asm.ModelName == AutoPublish.Config.ModelName);

                if (existingModel != null)
                {
                    Logger.Info($"AutoPublish: Set existing model '{existingModel.ModelName}'");
                    model.SelectedAssembleModel = existingModel;
                    Wizard.Continue();
                }
                else
                {
                    if (!CanCreateModel)
                    {
                        Logger.Warn($"AutoPublish: Existing model '{AutoPublish.Config.ModelName}' not found and models cannot be created");
                        continue;
                    }
                    Logger.Info($"AutoPublish: Existing model not found, create new model '{AutoPublish.Config.ModelName}'");
                    // First() is the create-new prompt, because ResetModels inserts it at index 0
                    // whenever CanCreateModel holds.
                    model.SelectedAssembleModel = model.AssembleModels.First();
                    OnModelSelectionChanged(model);
                }
            }
        }
    }

    #endregion Protected Methods

    #region Private Methods

    private void UpdateModels()
    {
        // Project models must be refreshed from the server data before ResetModels reconciles
        // against them.
        Model.UpdateProjectModels();
        ResetModels();
    }

    private void ResetModels()
    {
        Models.Clear();

        // Remove models that have been archived since we displayed the list last.
        var modelsToRemove = AssembleModels.Where(am => am.Id > 0 && Model.AssembleProjectModels.All(pm => pm.Id != am.Id)).ToArray();

        // Add any new models that have been added since we displayed the list last.
        var modelsToAdd = Model.AssembleProjectModels.Where(pm => AssembleModels.All(am => am.Id != pm.Id)).ToArray();
        // Both sets are computed with ToArray before the list is changed. Entries with an Id of 0
        // or below are never removed. Example: ids {0,5,7} against project models {5,9} removes 7
        // and adds 9, giving {0,5,9}.
        AssembleModels.RemoveRange(modelsToRemove);
        AssembleModels.AddRange(modelsToAdd);

        // The Contains check keeps repeat activations from adding a second prompt, since this list
        // persists between them.
        if (CanCreateModel && !AssembleModels.Contains(ModelSelectionViewModel.CreateNewModelPrompt))
        {
            AssembleModels.Insert(0, ModelSelectionViewModel.CreateNewModelPrompt);
        }

        // Rows are ordered by document name. Each association's AssembleModel is reset to null
        // before wrapping, so no earlier choice carries over.
        Models.AddRange(Model.ModelAssociations.OrderBy(ma => ma.Document.Name).Select(m =>
        {
            m.AssembleModel = null;
            return new ModelSelectionViewModel(m, AssembleModels, CanCreateModel);
        }));

        // Update runs only after every row exists, each row receiving the shared model.
        foreach (var projectModel in Models)
        {
            projectModel.Update(Model);
        }
    }

    #endregion Private Methods

    public void OnInclusionChanged(ModelSelectionViewModel model)
    {
        // Inclusion changes can flip CanContinue, so the binding is re-notified.
        NotifyOfPropertyChange(() => CanContinue);
    }

    public void OnModelSelectionChanged(ModelSelectionViewModel model)
    {
        // Choosing the prompt opens the overlay and remembers it, so HandleAsync can match the
        // dialog result to this row.
        if (model.SelectedAssembleModel == ModelSelectionViewModel.CreateNewModelPrompt)
        {
            _overlayViewModel = new CreateModelViewModel(model, _eventAggregator);
            Wizard.ShowOverlay(_overlayViewModel);
        }

        NotifyOfPropertyChange(() => CanContinue);
    }

    public void OnModelInclusionChanged(ModelSelectionViewModel model)
    {
        NotifyOfPropertyChange(() => CanContinue);
    }

    public void OpenVisibilityOverrideHelp()
    {
        // Shell execute opens the help page in the system's default handler.
        Process.Start(new ProcessStartInfo("https://help.vendor.example/view/ASSEMBLEPRODUCTS/ENU/?guid=Visibility_Option_Publishing") { UseShellExecute = true, Verb = "open" });
    }

    public void OpenIncludeHiddenPropertiesHelp()
    {
        Process.Start(new ProcessStartInfo("https://help.vendor.example/view/ASSEMBLEPRODUCTS/ENU/?guid=Hidden_Properties_Option_Publishing") { UseShellExecute = true, Verb = "open" });
    }
    public void OpenMeshDetailHelp()
    {
        Process.Start(new ProcessStartInfo("https://help.vendor.example/view/ASSEMBLEPRODUCTS/ENU/?guid=Element_Mesh_Option_Publishing") { UseShellExecute = true, Verb = "open" });
    }

    /// <summary>
    /// Returns true with nothing further to apply in this step.
    /// </summary>
    public override bool Continue()
    {
        return true;
    }
}
