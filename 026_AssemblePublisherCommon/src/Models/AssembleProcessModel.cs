/*
 * Holds the state of one publish session: the documents being published, one ModelAssociation per
 * document, a ConnectionModel built from the publishing client, and the chosen project and models.
 * Model cookies from an XmlConfigurationProvider are matched by the selected connection's Guid and
 * a document's file path, to recall the project, model and sheet set last used for that document.
 * Project and model lists come from the client's PublishRestfulService, and AddAssembleModel
 * creates a model on the server and then reloads AssembleProjectModels. Cookie lookups read
 * Connection.SelectedConnection, so a connection must be selected before they run.
 */
using Assemble.Api.Publish;
using Assemble.Public.Data.Projects;
using Assemble.Domain.Utility;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Publish;
using Assemble.Publisher.Common.Models.Publish;
using Assemble.Publisher.Common.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Assemble.Publisher.Common.Models
{
    public abstract class AssembleProcessModel : IProjectsModel, IHaveProject, IModelsModel, IHaveModels, IDisposable
    {
        /// <summary>
        /// A list built from the sequence passed in, so later changes to the caller's sequence are
        /// not seen here; Dispose empties it.
        /// </summary>
        private readonly List<IDocument> _modelDocuments;
        /// <summary>
        /// Null when the client is null or when its PublishRestfulService does not implement
        /// IAuthenticatedPublishService, because of the as cast.
        /// </summary>
        public readonly IAuthenticatedPublishService ProjectService;
        protected readonly IConfigurationProvider ConfigurationProvider;

        protected AssembleProcessModel(string applicationName, IEnumerable<IDocument> modelDocuments, AssemblePublishingClient assembleClient, bool batchPublish)
        {
            // Fails before any other state is built, so a model never exists without its document
            // list.
            if (modelDocuments == null)
            {
                throw new ArgumentNullException(nameof(modelDocuments));
            }
            ApplicationName = applicationName;
            _modelDocuments = new List<IDocument>(modelDocuments);

            // Built in the same order as the documents; GetAssembleProjectId reads only the first
            // entry.
            ModelAssociations = _modelDocuments.Select(d => new ModelAssociation(d)).ToList();

            AssembleProjectModels = new List<Model>();
            AssemblePublisher = assembleClient;
            ProjectService = assembleClient?.PublishRestfulService as IAuthenticatedPublishService;
            ConfigurationProvider = new XmlConfigurationProvider();
            // ConnectionModel reads assembleClient.PublishRestfulService directly, so a non-null
            // client is needed here even though the line above tolerates null.
            Connection = new ConnectionModel(assembleClient, ConfigurationProvider, batchPublish);
            // Only fine meshing is on by default.
            FineMesh = true;
            MediumMesh = false;
            CoarseMesh = false;
        }

        public string ApplicationName { get; private set; }

        public AssemblePublishingClient AssemblePublisher { get; }

        public ConnectionModel Connection { get; private set; }

        /// <summary>
        /// Connection.WebAppUrl is set only by a successful Connect. The relative path starts with
        /// a slash, so it replaces any path in WebAppUrl and keeps only the scheme, host and port.
        /// With attachment id 42 the result is /api/v1/attachments/42 on that host; without an
        /// attachment id it is the default project image path instead.
        /// </summary>
        public string GetProjectThumbnailUrl(Project project)
        {
            if (!project.ImageAttachmentId.HasValue)
            {
                return new Uri(new Uri(Connection.WebAppUrl), "/Content/images/layout/defaultproject.png").ToString();
            }
            return new Uri(new Uri(Connection.WebAppUrl), $"/api/v1/attachments/{project.ImageAttachmentId}").ToString();
        }

        public abstract RuntimeModel CreateRuntimeModel(IDocument document, PerformanceTimer timer, CancellationToken cancellation, IModelTransporter transporter = null);

        /// <summary>
        /// Copies the returned project's Id into project.ProjectId and returns true; returns false
        /// and leaves project unchanged when the client returns null.
        /// </summary>
        public async Task<bool> AddAssembleProject(Project project)
        {
            var cdProject = await AssemblePublisher.GetOrCreateProjectAsync(project.ProjectName, project.JobCode, project.Description);

            if (cdProject != null)
            {
                project.ProjectId = cdProject.Id;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sorting ascending by DateAccessed and taking the last match picks the most recently
        /// accessed cookie, and null dates count as oldest. File paths are compared
        /// case-insensitively. First() throws when ModelAssociations is empty, and a null
        /// SelectedConnection throws as well.
        /// </summary>
        public int? GetAssembleProjectId()
        {
            var cookie = ConfigurationProvider.GetModelCookies()
                .OrderBy(mc => mc.DateAccessed)
                .LastOrDefault(mc => mc.ConnectionGuid == Connection.SelectedConnection.Guid
                    && mc.Handle.Equals(ModelAssociations.First().Document.FilePath, StringComparison.InvariantCultureIgnoreCase));
            if (cookie == null)
            {
                return null;
            }
            return cookie.ProjectId;
        }

        public IEnumerable<Project> GetAssembleProjects()
        {
            return AssemblePublisher.PublishRestfulService.GetActiveProjects();
        }

        /// <summary>
        /// Blocks on the async call through Result, so a failure surfaces wrapped in an
        /// AggregateException.
        /// </summary>
        public bool GetIsAtOrOverLicense()
        {
            var result = AssemblePublisher.GetIsAtOrOverLicenseAsync();
            return result.Result;
        }

        public Assemble.Public.Data.Projects.Project SelectedAssembleProject
        {
            get;
            set;
        }

        public List<ModelAssociation> ModelAssociations { get; set; }

        /// <summary>
        /// Same newest-cookie lookup as GetAssembleProjectId, keyed on the given document's path,
        /// and returns its ModelId.
        /// </summary>
        public int? GetAssembleModelId(Assemble.Dto.Contracts.Interfaces.IDocument document)
        {
            var cookie = ConfigurationProvider.GetModelCookies()
                .OrderBy(mc => mc.DateAccessed)
                .LastOrDefault(mc => mc.ConnectionGuid == Connection.SelectedConnection.Guid
                    && mc.Handle.Equals(document.FilePath, StringComparison.InvariantCultureIgnoreCase));
            if (cookie == null)
            {
                return null;
            }
            return cookie.ModelId;
        }

        /// <summary>
        /// Same lookup again; the SheetSetId it returns may itself be null, so a null result does
        /// not show whether a cookie exists.
        /// </summary>
        public string GetSheetsSelection(IDocument document)
        {
            var cookie = ConfigurationProvider.GetModelCookies()
                .OrderBy(mc => mc.DateAccessed)
                .LastOrDefault(mc => mc.ConnectionGuid == Connection.SelectedConnection.Guid
                    && mc.Handle.Equals(document.FilePath, StringComparison.InvariantCultureIgnoreCase));
            if (cookie == null)
            {
                return null;
            }
            return cookie.SheetSetId;
        }

        public List<Model> AssembleProjectModels { get; set; }

        public void UpdateProjectModels()
        {
            // Cleared first, so with no selected project the list ends up empty rather than
            // holding the previous project's models.
            AssembleProjectModels.Clear();

            if (SelectedAssembleProject != null)
            {
                var r = AssemblePublisher.PublishRestfulService.GetModelsForProject(SelectedAssembleProject.ProjectId);
                AssembleProjectModels.AddRange(r);
            }
        }

        public long GetCategoryChunkSize()
        {
            // Waits synchronously on the service's task.
            return AssemblePublisher.PublishRestfulService.GetCategoryChunkSize().ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public bool CanApplyVisibilityOverrides { get; set; }

        public bool ApplyVisibilityOverrides { get; set; }

        public bool ApplyIncludeHiddenProperties { get; set; }

        public bool FineMesh { get; set; }

        public bool MediumMesh { get; set; }

        public bool CoarseMesh { get; set; }

        public Assemble.Public.Data.Projects.Model GetAssembleModel(int id)
        {
            // Returns null when no model has the id, and throws if more than one does.
            return AssembleProjectModels.SingleOrDefault(m => m.Id == id);
        }

        /// <summary>
        /// Needs SelectedAssembleProject to be set. A CreatedDate of DateTime.MinValue (the
        /// default) is replaced with local now, and a null CreatedBy is filled from
        /// Connection.EmailAddress. On success the server's id is written back and the list is
        /// reloaded, so Model objects taken from AssembleProjectModels earlier are no longer in it.
        /// </summary>
        public bool AddAssembleModel(Assemble.Public.Data.Projects.Model model)
        {
            model.ProjectId = SelectedAssembleProject.ProjectId;
            model.PublishSource = Assemble.Domain.Entities.Publishsource.Toolkit.ToString();

            if (model.CreatedDate == DateTime.MinValue)
            {
                model.CreatedDate = DateTime.Now;
            }
            if (model.CreatedBy == null)
            {
                model.CreatedBy = Connection.EmailAddress;
            }


            var modelId = AssemblePublisher.PublishRestfulService.CreateNewModel(model);
            if (!modelId.HasValue)
            {
                return false;
            }
            model.Id = modelId.Value;
            UpdateProjectModels();
            return true;
        }

        /// <summary>
        /// Disposes only the documents that implement IDisposable, then empties the list so a
        /// second call does nothing.
        /// </summary>
        public virtual void Dispose()
        {
            foreach (var d in _modelDocuments)
            {
                if (d is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
            _modelDocuments.Clear();
        }
    }
}
