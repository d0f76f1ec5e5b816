/*
 * A wizard step that lists the unarchived projects sorted by name and lets the user pick one, or
 * create one through an overlay when an administrator is in publish mode. Activation reloads the
 * list, preselects the project id the model already holds, and reads the license state. If no
 * project is listed, it either opens the create overlay, warns about the license limit, or tells a
 * non-administrator to ask for a project. Every pick goes through SelectProject, which advances
 * the wizard at most once per activation, and Continue applies the chosen project to the model.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Assemble.Publisher.Common.Events;
using Assemble.Publisher.Common.Models.Publish;
using Caliburn.Micro;
using NLog;
using LogManager = NLog.LogManager;

namespace Assemble.Publisher.Common.ViewModels.Transfer;

public class SelectProjectViewModel : TransferStepViewModel<IProjectsModel>, IHandle<DialogResult<Public.Data.Projects.Project>>, IHandle<ConnectEvent>
{
    #region Logging

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    #endregion Logging

    #region Fields

    private readonly IEventAggregator _eventAggregator;
    private CreateProjectViewModel _overlayViewModel;
    private BindableCollection<ProjectViewModel> _projects;
    private ProjectViewModel _selectedProject;
    /// <summary>
    /// Refreshed on each activation. When true, CreateProject shows a warning instead of the
    /// overlay.
    /// </summary>
    private bool IsAtOrOverLicense = false;
    private readonly bool _isPublishMode;
    /// <summary>
    /// Set by the first SelectProject call and reset in OnActivateAsync, so a double click or an
    /// auto-publish pick advances the wizard only once.
    /// </summary>
    private bool _continuing;

    #endregion fields

    public SelectProjectViewModel(IProjectsModel model, ITransferWizardViewModel wizard, IEventAggregator eventAggregator, bool isPublishMode)
        : base(model, wizard)
    {
        _eventAggregator = eventAggregator;
        _eventAggregator.SubscribeOnPublishedThread(this);
        _isPublishMode = isPublishMode;
        DisplayName = "Select a project";
        ProjectLinkVisible = "Hidden";
    }

    #region Properties

    /// <summary>
    /// Administrator status can change after connecting, which is why the ConnectEvent handler
    /// re-notifies this property.
    /// </summary>
    public bool CanCreateProject => Wizard.IsAdministrator && _isPublishMode;

    public BindableCollection<ProjectViewModel> Projects
    {
        get => _projects;
        set
        {
            if (Equals(value, _projects)) return;
            _projects = value;
            NotifyOfPropertyChange(() => Projects);
        }
    }

    [Required]
    public ProjectViewModel SelectedProject
    {
        get => _selectedProject;
        set
        {
            if (Equals(value, _selectedProject)) return;
            _selectedProject = value;
            NotifyOfPropertyChange(() => SelectedProject);
        }
    }

    #endregion Properties

    #region Public Methods

    public void SelectProject(ProjectViewModel project)
    {
        if (!_continuing)
        {
            _continuing = true;
            SelectedProject = project;
            Wizard.Continue();
        }
    }

    #endregion Public Methods

    #region Protected Methods

    public override bool CanContinue => SelectedProject != null;

    public async Task HandleAsync(DialogResult<Public.Data.Projects.Project> message, CancellationToken cancellationToken)
    {
        // Only the result of this step's own create overlay is handled.
        if (!Equals(message.Sender, _overlayViewModel)) return;

        Wizard.HideOverlay();
        _overlayViewModel = null;

        var project = message.Value;
        // A cancelled creation leaves the list and the selection unchanged.
        if (project == null) return;

        var viewModel = new ProjectViewModel(project, Model.GetProjectThumbnailUrl(project));
        // The index is the count of names that sort before the new name, ignoring case. Example:
        // Alpha, beta, Delta plus "Charlie" gives 2, so it lands before Delta.
        var index = Projects.Count(p => string.Compare(p.Name, viewModel.Name, StringComparison.InvariantCultureIgnoreCase) < 0);
        Projects.Insert(index, viewModel);
        // A newly created project is chosen at once and the wizard advances.
        SelectProject(viewModel);
    }

    protected override async Task OnActivateAsync(CancellationToken cancellationToken)
    {
        // Resetting the flag lets a user who returns to this step pick again.
        _continuing = false;
        UpdateProjects();
        await base.OnActivateAsync(cancellationToken);

        // Auto-publish looks for the configured project by exact, case-sensitive name.
        if (AutoPublish.Config != null && AutoPublish.Config.ProjectName != null)
        {
            var project = Projects?.FirstOrDefault(prj => prj.Name == AutoPublish.Config.ProjectName);

            if (project != null)
            {
                Logger.Info($"AutoPublish: Select existing project '{AutoPublish.Config.ProjectName} ({project.Id})'");
                SelectProject(project);
            }
            else if (CanCreateProject)
            {
                Logger.Info("AutoPublish: Create new project '" + AutoPublish.Config.ProjectName + "'");
                CreateProject();
            }
            else
            {
                Logger.Info("AutoPublish: Oops! User cannot create new project! TODO: Fail test...");
            }
        }
    }

    #endregion Protected Methods

    private void UpdateProjects()
    {
        // If GetAssembleProjects returns null, the whole chain yields null and Projects keeps its
        // earlier value. ThenBy Id orders projects that share a name.
        var projects = Model.GetAssembleProjects()
            ?.Where(p => !p.IsArchived)    
            .OrderBy(p => p.ProjectName)
            .ThenBy(p => p.Id)
            .Select(p => new ProjectViewModel(p, Model.GetProjectThumbnailUrl(p)));
        if (projects != null)
        {
            Projects = new BindableCollection<ProjectViewModel>(projects);
            var projectId = Model.GetAssembleProjectId();
            SelectedProject = projectId == null ? null : Projects.SingleOrDefault(p => p.Id == projectId.Value);
        }

        IsAtOrOverLicense = Model.GetIsAtOrOverLicense();

        if (Projects == null || !Projects.Any())
        {
            if (CanCreateProject)
            {
                if (IsAtOrOverLicense)
                {
                    // True selects the message that also says there are no unarchived projects.
                    LicenseLimitWarning(true);
                }
                else
                {
                    _overlayViewModel = new CreateProjectViewModel(_eventAggregator);
                    Wizard.ShowOverlay(_overlayViewModel);
                }
            }
            else
            {
                Logger.Warn("No projects found, and currently not logged in as admin");
                MessageBox.Show("Please contact your project administrator to create a project.", "No Projects Found", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }

    public void CreateProject()
    {
        // At the license limit, a warning replaces the create overlay.
        if (IsAtOrOverLicense) 
        {
            LicenseLimitWarning(false);
            return;
        }

        _overlayViewModel = new CreateProjectViewModel(_eventAggregator);
        Wizard.ShowOverlay(_overlayViewModel);
    }

    public override bool Continue()
    {
        // SelectedProject is non-null here as long as the wizard honours CanContinue.
        SelectedProject.Apply(Model);
        return true;
    }

    public async Task HandleAsync(ConnectEvent message, CancellationToken cancellationToken)
    {
        NotifyOfPropertyChange(() => CanCreateProject);
    }

    public void LicenseLimitWarning(bool hasNoUnarchivedProjects)
    {
        string message;
        if (hasNoUnarchivedProjects)
        {
            message = "Unable to publish because all project licenses are currently in use and no unarchived projects to publish to.";
        }
        else
        {
            message = "Unable to publish project because all project licenses are currently in use.";
        }
        Logger.Warn(message);
        MessageBox.Show(message, "License limit reached.", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
