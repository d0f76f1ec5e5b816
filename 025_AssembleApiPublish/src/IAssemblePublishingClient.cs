using Assemble.Api.Auth;
using Assemble.Public.Data.Projects;
using Assemble.Public.Publish;
using System.Collections.Generic;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Assemble.Api.Publish
{
    /// <summary>
    /// Two publish paths exist: PublishToAssembleAsync works on an already resolved model, while
    /// PublishToAssemble takes project and model names plus a datasource and relies on
    /// authorization already set, so SetAuthorization should come first. On both, a null progress
    /// and the default cancellation token mean no reporting and no cancellation.
    /// GetOrCreateModelAsync leaves cloud models out unless includeCloudModels is true. GetVersions
    /// returns a Task despite lacking the Async suffix. Views are looked up by integer model id,
    /// while versions take the model object.
    /// </summary>
    public interface IAssemblePublishingClient
    {
        /// <summary>
        /// This method validates a url and will return true if it is valid, and false otherwise.
        /// </summary>
        bool IsValidUrl(Uri publishUrl);
        
        /// <summary>
        /// Sets the authorization mechanism on the http client to access the server.
        /// </summary>
        void SetAuthorization(UserCredential userCredential);

        /// <summary>
        /// Returns true if the user is at or over their license.
        /// </summary>
        Task<bool> GetIsAtOrOverLicenseAsync();

        /// <summary>
        /// Creates a Project or returns an existing one
        /// </summary>
        Task<IAssembleProject> GetOrCreateProjectAsync(string projectName, string projectJobCode, string projectDescription);

        /// <summary>
        /// Creates a model for the provided project or returns an existing one
        /// </summary>
        Task<IAssembleModel> GetOrCreateModelAsync(IAssembleProject project, string modelName, Datasource modelDatasource, bool includeCloudModels = false);

        /// <summary>
        /// Returns the versions of the provided model
        /// </summary>
        Task<IEnumerable<ModelVersion>> GetVersions(IAssembleModel model);

        /// <summary>
        /// Returns a collection of views for a model
        /// </summary>
        Task<IEnumerable<ModelView>> GetViewsForModelAsync(int modelId);

        /// <summary>
        /// The task to run that uploads the publish version
        /// </summary>
        Task<bool> PublishToAssembleAsync(IAssembleModel model, PublishVersion publishVersion, IProgress<PublishProgress> progress = null, CancellationToken cancel = default(CancellationToken));

        /// <summary>
        /// Wrapper around api to publish with an existing authorization.
        /// </summary>
        bool PublishToAssemble(string projectName, string modelName, PublishVersion version, Datasource modelDatasource, IProgress<PublishProgress> progress = null, CancellationToken cancel = default(CancellationToken));

        /// <summary>
        /// Creates a model version to publish.
        /// </summary>
        ModelVersion CreateModelVersion(IAssembleModel model, PublishVersion publishVersion);
    }
}
