/*
 * Screen that lists all projects sorted by name and lets the user pick one. On activation it loads
 * projects and keeps the previous selection if that project is still present. Picking a project
 * sets the selection and closes the screen with a true result.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Assemble.Api.Publish;
using Assemble.Api.Services;
using Assemble.Public.Data.Projects;
using Caliburn.Micro;

namespace Assemble.Publisher.Common.ViewModels.Transfer
{
    public class SelectProjectViewModel2 : Screen
    {
        public bool CanCreateProject { get; } = true;
        public ObservableCollection<ProjectViewModel> Projects { get; } = new ObservableCollection<ProjectViewModel>();
        private readonly ProjectsService _projectsService;
        private readonly IAssemblePublishingClient _publisher;

        public SelectProjectViewModel2(ProjectsService projectsService, IAssemblePublishingClient publisher)
        {
            _projectsService = projectsService;
            _publisher       = publisher;
        }

        protected override async Task OnActivateAsync(CancellationToken cancellationToken) {
            DisplayName = "Select a project";

            // Not awaited, so base activation runs while projects are still loading.
            LoadProjects();
            await base.OnActivateAsync(cancellationToken);
        }
        /// <summary>
        /// Runs as async void from OnActivateAsync, so activation returns before projects arrive and
        /// exceptions here are not observed by the caller.
        /// </summary>
        private async void LoadProjects() {
            // The wait cursor stays until the using block ends, which is after the awaited fetch
            // and the list rebuild.
            using (new WaitCursor()) {
                // The id is captured before the list is cleared, because clearing leaves the old
                // view model out of the new collection.
                var currentProject = SelectedProject?.Id;
                var projects = await _projectsService.GetAllAsync();
                Projects.Clear();

                Projects.AddRange(from p in projects.OrderBy(p => p.ProjectName)
                           select new ProjectViewModel(p));

               // Becomes null if the project no longer exists. SingleOrDefault throws if two
               // loaded projects share the id.
               SelectedProject = currentProject.HasValue ? Projects.SingleOrDefault(p => p.Id == currentProject.Value) : null;
            }
        }

        private ProjectViewModel _selectedProject;
        [Required]
        public ProjectViewModel SelectedProject {
            get => _selectedProject;
            // Assigning the current value again raises no change notification.
            set { if (value == _selectedProject) {
                      return;
                  }
                  _selectedProject = value;
                  NotifyOfPropertyChange(() => SelectedProject);
            }
        }

        public void SelectProject(ProjectViewModel project) {
            SelectedProject = project;
            // The true result tells the caller that a project was chosen.
            TryCloseAsync(true);
        }

    }
}
