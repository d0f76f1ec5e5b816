using Assemble.Api.Auth;

using Assemble.Public.Data.Projects;
using Assemble.Wcf.Contracts;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.EventArgs;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Assemble.Api.Publish
{
    /// <summary>
    /// The group label is kept in one constant so every use matches exactly.
    /// </summary>
    public static class PropertyGroups
    {
        public const string Identity = "Identity Data";
    }

    /// <summary>
    /// Connection, sign-in, and project, model and version calls for the publish service.
    /// UploadModel returns the token used to upload the model data. Categories are sent with a
    /// sequence number, and CompleteModelProcessingAsync takes the same ModelVersionDto.
    /// </summary>
    public interface IPublishService
    {
        #region Events

        /// <summary>
        /// Connection problems are reported through these events, each carrying
        /// ConnectionEventArgs.
        /// </summary>
        event EventHandler<ConnectionEventArgs> Unauthenticated;
        event EventHandler<ConnectionEventArgs> CannotConnect;
        event EventHandler<ConnectionEventArgs> ServiceVersionMismatch;

        #endregion

        string URL { get; set; }
        string UserEmail { get; }
        bool LocatePublishService(string siteName);
        bool IsValidUrl(Uri publishServiceUrl);

        string GetIceLogonUrl();

        string GetWebApplicationUrl();

        /// <summary>
        /// Sets the OAuth token to use for requests.
        /// </summary>
        void SetAuthorization(UserCredential userCredential);

        void SetCredentials(string email, string bearertoken);

        Task<UserCredential> AuthorizeAsync(string email, string password, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));

        bool Connect();

        VersionCheck CheckVersion();

        PublisherConfiguration GetConfiguration();

        IEnumerable<Project> GetActiveProjects();

        /// <summary>
        /// Returns the ID of newly CreateNewProject project.
        /// </summary>
        /// <returns>Newly created project ID</returns>
        int? CreateNewProject(Project project);

        IEnumerable<Model> GetModelsForProject(int projectId);

        IEnumerable<Model> GetAllModelsForProject(int projectId);

        /// <summary>
        /// Like CreateNewProject, this returns the new ID as int?, so check for null before using
        /// it.
        /// </summary>
        int? CreateNewModel(Model model);

        IEnumerable<ModelVersion> GetVersionsForModel(int dtoStream);

        /// <summary>
        /// Uploads a model version.
        /// </summary>
        /// <param name="modelVersion">The model version.</param>
        /// <returns>The token to use when uploading the model data.</returns>
        Guid UploadModel(ModelVersionDto modelVersion);

        /// <summary>
        /// Uploads a category.
        /// </summary>
        /// <param name="category">The category.</param>
        /// <param name="categorySequenceNum">The category sequence number.</param>
        /// <returns>True if upload successful.</returns>
        Task<bool> UploadCategoryAsync(CategoryDto category, int categorySequenceNum);

        /// <summary>
        /// Complete model processing.
        /// </summary>
        /// <param name="modelVersion">The model version.</param>
        /// <returns>True if processing was successful.</returns>
        Task<bool> CompleteModelProcessingAsync(ModelVersionDto modelVersion);
    }
}
