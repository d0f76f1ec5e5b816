/*
 * Declares what a client can ask of a publishing service: locating or setting its address, signing
 * in, connecting and checking its version, listing and creating projects and models, and sending
 * model versions and categories. Connection outcomes can also be reported through three events
 * that carry connection event arguments.
 */
using Elviren.Api.Auth;
using Elviren.Public.Data.Projects;
using Elviren.Wcf.Contracts;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using EventArgs = Elviren.Wcf.Contracts.EventArgs;

namespace Elviren.Api.Publish
{
    public interface IPublishService
    {
        event EventHandler<EventArgs.ConnectionEventArgs> Unauthenticated;
        event EventHandler<EventArgs.ConnectionEventArgs> CannotConnect;
        event EventHandler<EventArgs.ConnectionEventArgs> ServiceVersionMismatch;

        bool LocatePublishService(string siteName);

        string URL
        {
            get;
            set;
        }

        string UserEmail { get; }

        bool IsValidUrl(Uri publishServiceUrl);

        string GetIceLogonUrl();

        string GetWebApplicationUrl();

        void SetAuthorization(UserCredential userCredential);

        void SetCredentials(string email, string bearertoken);

        /// <summary>
        /// The token defaults to default(CancellationToken), a token that is never cancelled, so
        /// callers may leave it out.
        /// </summary>
        Task<UserCredential> AuthorizeAsync(string email, string password, CancellationToken cancellationToken = default(CancellationToken));

        bool Connect();

        VersionCheck CheckVersion();

        PublisherConfiguration GetConfiguration();

        IEnumerable<Project> GetActiveProjects();

        /// <summary>
        /// The nullable int return leaves room for a call that yields no id.
        /// </summary>
        int? CreateNewProject(Project project);

        IEnumerable<Model> GetModelsForProject(int projectId);

        IEnumerable<Model> GetAllModelsForProject(int projectId);

        int? CreateNewModel(Model model);

        IEnumerable<ModelVersion> GetVersionsForModel(int dtoStream);

        /// <summary>
        /// Returns a Guid, while projects and models are identified by int ids.
        /// </summary>
        Guid UploadModel(ModelVersionDto modelVersion);

        Task<bool> UploadCategoryAsync(CategoryDto category, int categorySequenceNum);

        Task<bool> CompleteModelProcessingAsync(ModelVersionDto modelVersion);
    }
}
