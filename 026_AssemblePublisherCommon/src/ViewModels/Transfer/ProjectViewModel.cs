using Assemble.Public.Data.Projects;
using Assemble.Publisher.Common.Models.Publish;

namespace Assemble.Publisher.Common.ViewModels.Transfer
{
    /// <summary>
    /// One project in the project list, with its thumbnail.
    /// </summary>
    public class ProjectViewModel : ViewModel<Project>
    {
        public ProjectViewModel(Project project, string image = null) : base(project)
        {
            Image = image;
        }

        public int Id => Model.ProjectId;

        public string Name => Model.ProjectName;

        public string Description => Model.Description;

        public string Image { get; }

        /// <summary>
        /// Makes this project the one the wizard publishes to or syncs from.
        /// </summary>
        public void Apply(IHaveProject model)
        {
            model.SelectedAssembleProject = Model;
        }
    }
}
