/*
 * Contracts the publish and sync wizard steps use to read and change the shared model. They cover
 * the selected project, the list of model associations, the project's server models and
 * per-document lookups, mesh and visibility options, the version name and comment, and sheet sets.
 * Small interfaces such as IHaveProject and IHaveModels are composed into the step models, so one
 * model object can serve several steps.
 */
using System.Collections.Generic;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Projects;

namespace Assemble.Publisher.Common.Models.Publish
{
    public interface IHaveProject
    {
        Project SelectedAssembleProject { get; set; }
    }

    public interface IHaveModels
    {
        List<ModelAssociation> ModelAssociations { get; }
    }

    public interface IProjectsModel : IHaveProject
    {
        IEnumerable<Project> GetAssembleProjects();
        int? GetAssembleProjectId();
        bool GetIsAtOrOverLicense();
        string GetProjectThumbnailUrl(Project project);
    }

    /// <summary>
    /// Joins the project selection with the model associations so the models step can list the
    /// selected project's models beside the documents being published.
    /// </summary>
    public interface IModelsModel : IHaveProject, IHaveModels
    {
        List<Model> AssembleProjectModels { get; }
        void UpdateProjectModels();
        int? GetAssembleModelId(IDocument document);
        string GetSheetsSelection(IDocument document);
        string GetProjectThumbnailUrl(Project project);
        bool CanApplyVisibilityOverrides { get; }
        bool ApplyVisibilityOverrides { get; set; }
        bool ApplyIncludeHiddenProperties { get; set; }
        bool FineMesh { get; set; }
        bool MediumMesh { get; set; }
        bool CoarseMesh { get; set; }
    }

    public interface IRevisionModel
    {
        string RevisionName { get; set; }
        string RevisionComment { get; set; }
    }

    public interface ISheetsSelection
    {
        SheetSet SelectedSheetSet { get; set; }
        IEnumerable<SheetSet> AvailableSheetSets { get; set; }
    }

    public interface ISheetsProvider
    {
        ISheetsSelection SheetsSelection { get; }
    }

    public enum SheetSelectionType
    {
        All,
        None,
        SheetSet
    }

    /// <summary>
    /// Queued is the state of an item that has not started.
    /// </summary>
    public enum ProcessStatus
    {
        Queued,
        Processing,
        /// <summary>
        /// ProcessingViewModel shows the project link, and opens results, only for items that end
        /// in Success.
        /// </summary>
        Success,
        Failure
    }
}
