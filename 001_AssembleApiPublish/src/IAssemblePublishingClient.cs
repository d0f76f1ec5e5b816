using Assemble.Api.Auth;
using Assemble.Public.Data.Projects;
using Assemble.Public.Publish;
using Assemble.Wcf.Contracts;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Assemble.Api.Publish
{
    /// <summary>
    /// Client for the publish workflow. AuthorizeAsync returns null when sign-in fails, so check
    /// the result before passing it to SetAuthorization. The GetOrCreate methods look up by name
    /// first, so repeating a call with the same name is meant to return the existing project or
    /// model. PublishToAssembleAsync needs a model that has already been obtained.
    /// PublishToAssemble works from names, creates the project and model when they are missing, and
    /// uses modelDatasource only in that case. Progress reporting is optional because null is the
    /// default, and cancellation defaults to none.
    /// </summary>
    public interface IAssemblePublishingClient
    {
        /// <summary>
        /// Determines whether a URL is a valid candidate for the Publish service.
        /// </summary>
        bool IsValidUrl(Uri publishUrl);

        /// <summary>
        /// Sets the OAuth token to use for requests.
        /// </summary>
        void SetAuthorization(UserCredential userCredential);

        /// <summary>
        /// Request a token using the configured authentication endpoint.
        /// </summary>
        /// <returns>A UserCredential for the requested user or null if authentication failed.</returns>
        Task<UserCredential> AuthorizeAsync(string email, string password, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Gets (or creates) a project by the requested name.
        /// </summary>
        /// <param name="projectName">The name of the project.</param>
        Task<IAssembleProject> GetOrCreateProjectAsync(string projectName);

        /// <summary>
        /// Gets (or creates) a data by the requested name within the specified project.
        /// </summary>
        /// <param name="project">The project to create the data in.</param>
        /// <param name="modelName">The name of the data.</param>
        /// <param name="modelDatasource">The data source type for the data.</param>
        /// <param name="includeCloudModels">A flag to include models in the BIM360Plan cloud.</param>
        Task<IAssembleModel> GetOrCreateModelAsync(IAssembleProject project, string modelName, Datasource modelDatasource, bool includeCloudModels = false);

        /// <summary>
        /// Gets a list of all the versions published to the specified data.
        /// </summary>
        /// <param name="model">The data to get the versions from.</param>
        Task<IEnumerable<ModelVersion>> GetVersions(IAssembleModel model);

        /// <summary>
        /// Publishes the provided version to the specified data.
        /// </summary>
        /// <param name="model">The data to publish the version to.</param>
        /// <param name="publishVersion">The version to publish.</param>
        /// <param name="progress">The progress interface to report progress to.</param>
        /// <returns>A task indicating when the operation has finished.</returns>
        Task<bool> PublishToAssembleAsync(IAssembleModel model, PublishVersion publishVersion, IProgress<PublishProgress> progress = null, CancellationToken cancel = default(CancellationToken));

        /// <summary>
        /// Publishes the provided version to the specified data, creating the project and data if they don't exist.
        /// </summary>
        /// <param name="projectName">The project to publish the version to.</param>
        /// <param name="modelName">The data to publish the version to.</param>
        /// <param name="version">The version to publish.</param>
        /// <param name="modelDatasource">The data source type if the data doesn't exist.</param>
        /// <param name="progress">The progress to report to if we are running in async mode.</param>
        bool PublishToAssemble(string projectName, string modelName, PublishVersion version, Datasource modelDatasource, IProgress<PublishProgress> progress = null, CancellationToken cancel = default(CancellationToken));

        /// <summary>
        /// Creates a model version data transfer object.
        /// </summary>
        /// <returns>The model version DTO.</returns>
        ModelVersionDto CreateModelVersionDto(IAssembleModel model, PublishVersion publishVersion);
    }
}
