/*
 * Adapts a remote project service client to several publishing interfaces. Public project, model
 * and version objects are turned into domain or DTO objects, either through a shared static mapper
 * or by hand, and each argument is wrapped in a stream object before the call. Every constructor
 * chains to the parameterless one, which creates the client and re-raises its connection,
 * authentication and version-mismatch events from this instance. The endpoint is either given or
 * derived from the site address, and credentials are pushed to the client whenever they change.
 * Most project and model calls first require a stored user credential, which SetAuthorization,
 * SetCredentials(UserCredential) or AuthorizeAsync provide and Logout clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Assemble.Api.Auth;
using Assemble.Api.Auth.SimpleBrowser;
using Assemble.Common.Core;
using Assemble.Domain.Entities;
using Assemble.Public.Data.Projects;
using Assemble.Wcf.Client;
using Assemble.Wcf.Contracts;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.EventArgs;
using Model = Assemble.Public.Data.Projects.Model;
using ModelVersion = Assemble.Public.Data.Projects.ModelVersion;
using Project = Assemble.Public.Data.Projects.Project;
using VersionCheck = Assemble.Dto.Contracts.VersionCheck;

namespace Assemble.Api.Publish
{
    class DtoPublishService : IPublishService, IPublishRestfulService, IAuthenticatedPublishService
    {
        private readonly IAuthenticatedProjectService _service;
        private readonly Uri _siteUri;
        /// <summary>
        /// Set by the credential constructors, SetAuthorization and AuthorizeAsync, and cleared by
        /// Logout. Whether it is null is the only thing ThrowIfNotAuthorized checks, and UserEmail
        /// reads from it.
        /// </summary>
        private UserCredential _userCredential;
        private static IMapper Mapper => AssemblePublishingClient.Mapper;
        /// <summary>
        /// Only stored by SetAuthCookies, returned by GetAuthCookies and cleared by Logout; no
        /// service call in this class reads it.
        /// </summary>
        private Dictionary<string, string> _authCookies;

        public DtoPublishService()
        {
            // Runs for every constructor through this(), so the client exists and its events are
            // wired before any overload assigns a URL or credentials.
            _service = ProjectServiceClient<IProjectService>.CreateDefault();
            _service.Unauthenticated += OnUnauthenticated;
            _service.CannotConnect += OnCannotConnect;
            _service.ServiceVersionMismatch += OnServiceVersionMismatch;
        }

        /// <summary>
        /// These handlers re-raise with this instance as sender, so subscribers see the publish
        /// service rather than the inner client. With no subscribers the null-conditional invoke
        /// does nothing.
        /// </summary>
        private void OnUnauthenticated(object sender, ConnectionEventArgs e)
        {
            Unauthenticated?.Invoke(this, e);
        }

        private void OnCannotConnect(object sender, ConnectionEventArgs e)
        {
            CannotConnect?.Invoke(this, e);
        }

        private void OnServiceVersionMismatch(object sender, ConnectionEventArgs e)
        {
            ServiceVersionMismatch?.Invoke(this, e);
        }

        public DtoPublishService(Uri siteUrl, Uri serviceUrl) : this()
        {
            _siteUri = siteUrl;
            _service.URL = serviceUrl.ToString();
        }

        public DtoPublishService(Uri siteUrl) : this()
        {
            _siteUri = siteUrl;
            // The service host is the site host with "api-" in front, and the scheme is kept. The
            // builder gets no port or path, so a site port or path is not carried over.
            var uriBuilder = new UriBuilder { Scheme = _siteUri.Scheme, Host = "api-" + _siteUri.Host };
            _service.URL = uriBuilder.Uri.ToString();
        }

        public DtoPublishService(UserCredential credential) : this()
        {
            _siteUri = credential.SiteUri;
            var uriBuilder = new UriBuilder { Scheme = _siteUri.Scheme, Host = "api-" + _siteUri.Host };
            _service.URL = uriBuilder.Uri.ToString();
            _userCredential = credential;
            // The client's SetCredentials takes the bearer token first and the email second.
            _service.SetCredentials(credential.BearerToken, credential.Email);
        }

        public DtoPublishService(UserCredential credential, string serviceUrl) : this()
        {
            _siteUri = credential.SiteUri;
            _service.URL = serviceUrl;
            _userCredential = credential;
            _service.SetCredentials(credential.BearerToken, credential.Email);
        }

        public event EventHandler<ConnectionEventArgs> CannotConnect;

        public event EventHandler<ConnectionEventArgs> ServiceVersionMismatch;

        public event EventHandler<ConnectionEventArgs> Unauthenticated;


        public bool LocatePublishService(string siteName)
        {
            var locator = new PublisherServiceLocator(this);
            // Succeeds when the locator returns any non-null API URL for the site name.
            if (locator.GetApiUrl(siteName) == null)
            {
                return false;
            }
            return true;
        }

        public bool IsValidUrl(Uri publishUrl)
        {
            // The new URL stays assigned even when validation fails, so later calls go to the
            // address just tested.
            _service.URL = publishUrl.ToString();
            return _service.ValidateUrl();
        }

        public string GetIceLogonUrl()
        {
            return _service.GetIceLogonUrl();
        }

        public string GetWebApplicationUrl()
        {
            return _service.GetWebApplicationUrl();
        }

        public void SetAuthorization(UserCredential userCredential)
        {
            _userCredential = userCredential;
            _service.SetCredentials(userCredential.BearerToken, userCredential.Email);
        }

        public bool Connect()
        {
            // Always asks for an authenticated connection by passing true.
            return _service.Connect(new DtoStream<bool>(true));
        }

        public VersionCheck CheckVersion()
        {
            // Sends a fixed client version string, the same one ToDto writes into every uploaded
            // version.
            return _service.CheckVersion("4.21.0");
        }

        public PublisherConfiguration GetConfiguration()
        {
            return _service.GetConfiguration();
        }

        public string URL
        {
            get => _service.URL;
            set => _service.URL = value;
        }

        /// <summary>
        /// Parameters come in email-then-token order, the reverse of the client call. This does not
        /// set _userCredential, so guarded calls still throw until a UserCredential is supplied.
        /// </summary>
        public void SetCredentials(string email, string bearerToken)
        {
            _service.SetCredentials(bearerToken, email);
        }

        public async Task<UserCredential> AuthorizeAsync(string email, string password, CancellationToken cancellationToken = default)
        {
            // If authorization throws or is cancelled, neither the client credentials nor
            // _userCredential change, because both are assigned only after the await completes.
            var authenticator = new SimpleBrowserAuthenticator(_siteUri, email, password);
            var userCredential = await authenticator.AuthorizeAsync(cancellationToken);
            // The client receives the email argument, not the email held in the returned
            // credential.
            _service.SetCredentials(userCredential.BearerToken, email);
            _userCredential = userCredential;
            return userCredential;
        }


        /// <summary>
        /// Null until a credential is stored and again after Logout.
        /// </summary>
        public string UserEmail => _userCredential?.Email;

        public IEnumerable<Project> GetActiveProjects()
        {
            ThrowIfNotAuthorized();
            // Select is deferred, so each DTO is mapped only as the caller enumerates the result.
            return _service.GetActiveProjects(new DtoStream<string>(_userCredential.Email)).Select(Mapper.Map<Project>);
        }

        private void ThrowIfNotAuthorized()
        {
            if (_userCredential == null)
            {
                // A plain Exception is thrown, so callers can only tell this case apart by
                // catching broadly.
                throw new Exception("Please authorize prior to executing service calls");
            }
        }

        public int? CreateNewProject(Project project)
        {
            ThrowIfNotAuthorized();

            // The public project is mapped to the domain entity before wrapping; the nullable id
            // comes straight from the service.
            return _service.CreateNewProject(new DtoStream<Domain.Entities.Project>(Mapper.Map<Domain.Entities.Project>(project)));
        }

        public IEnumerable<Model> GetModelsForProject(int projectId)
        {
            ThrowIfNotAuthorized();
            return _service.GetModelsForProject(new DtoStream<int>(projectId)).Select(Mapper.Map<Model>);
        }

        public IEnumerable<Model> GetAllModelsForProject(int projectId)
        {
            ThrowIfNotAuthorized();
            return _service.GetAllModelsForProject(new DtoStream<int>(projectId)).Select(Mapper.Map<Model>);
        }

        public int? CreateNewModel(Model model)
        {
            ThrowIfNotAuthorized();
            return _service.CreateNewModel(new DtoStream<Domain.Entities.Model>(Mapper.Map<Domain.Entities.Model>(model)));
        }

        public IEnumerable<ModelVersion> GetVersionsForModel(int modelId)
        {
            ThrowIfNotAuthorized();

            return _service.GetVersionsForModel(new DtoStream<int>(modelId)).Select(Mapper.Map<ModelVersion>);
        }

        public Guid UploadModel(Assemble.Dto.Contracts.ModelVersionDto modelVersion)
        {
            ThrowIfNotAuthorized();
            // The DTO is passed through without mapping.
            return _service.UploadModel(new DtoStream<Assemble.Dto.Contracts.ModelVersionDto>(modelVersion));
        }

        public async Task<bool> UploadCategoryAsync(Assemble.Dto.Contracts.CategoryDto category, int categorySequenceNum)
        {
            ThrowIfNotAuthorized();
            return await _service.UploadCategoryAsync(new CategoryDtoStream(category), categorySequenceNum);
        }

        public Task<bool> CompleteModelProcessingAsync(Assemble.Dto.Contracts.ModelVersionDto modelVersion)
        {
            return _service.CompleteModelProcessingAsync(new DtoStream<Assemble.Dto.Contracts.ModelVersionDto>(modelVersion));
        }

    
        #region IPublishRestfulService and IAuthenticatedPublishService over the project service

        public bool ValidateUrl() => _service.ValidateUrl();

        public bool Connect(bool authenticate, string clientId) => _service.Connect(new DtoStream<bool>(authenticate));

        public void AsyncConnect(Action<bool> callback, bool authenticate) => _service.AsyncConnect(callback, authenticate);

        /// <summary>
        /// True when the service reports that the fixed client version is not current.
        /// </summary>
        public bool UpdateRequired() => !CheckVersion().IsCurrent;

        /// <summary>
        /// The project service has no sign-out: the credentials and cookies held for it are dropped.
        /// </summary>
        public bool Logout()
        {
            // After this, every guarded call throws again until new credentials are set, and the
            // client is sent null token and email.
            _userCredential = null;
            _authCookies = null;
            _service.SetCredentials(null, null);
            return true;
        }

        public bool GetIsAtOrOverLicense() => _service.GetIsAtOrOverLicense();

        public IEnumerable<ModelView> GetViewsForModel(int modelId)
        {
            ThrowIfNotAuthorized();
            return _service.GetViewsForModel(new DtoStream<int>(modelId)).Select(Mapper.Map<ModelView>);
        }

        /// <summary>
        /// Converts with ToDto, then goes through the DTO overload so the authorization check and
        /// wrapping apply.
        /// </summary>
        public Guid UploadModel(ModelVersion modelVersion) => UploadModel(ToDto(modelVersion));

        public Task<bool> UploadCategoryAsync(Assemble.Dto.Contracts.CategoryDto category, int modelVersionId, int categorySequenceNum)
        {
            // Writes the id into the caller's category object, so the caller sees the change after
            // the call.
            category.ModelVersionId = modelVersionId;
            return UploadCategoryAsync(category, categorySequenceNum);
        }

        /// <summary>
        /// Passed straight to the client with no authorization check.
        /// </summary>
        public Task<string> UploadCategoryStreamAsync(string name, bool end, int numBytes, byte[] stream, int categorySequenceNum) =>
            _service.UploadCategoryStreamAsync(name, end, numBytes, stream, categorySequenceNum);

        /// <summary>
        /// The project service takes whole categories: no chunk size.
        /// </summary>
        public Task<long> GetCategoryChunkSize() => Task.FromResult(0L);

        public Task<bool> CompleteModelProcessingAsync(ModelVersion modelVersion) => CompleteModelProcessingAsync(ToDto(modelVersion));

        public VersionCheck CheckVersion(string clientVersion) => _service.CheckVersion(clientVersion);

        public Task<IEnumerable<UpdateQueryInfoItem>> GetSynchronizationBatchesAsync(UpdateQueryInfo queryInfo) =>
            Task.FromResult(_service.GetSynchronizationBatches(new DtoStream<UpdateQueryInfo>(queryInfo)));

        public Task<UpdateRestDto> GetSynchronizationDataAsync(UpdateQueryInfo queryInfo)
        {
            // Runs synchronously like the batch call. Null data gives a null result, and a null
            // DataItemLists gives a null list. Each list keeps its category id and name, and each
            // item copies only UniqueId, SourceId, Updates and TypeName.
            var data = _service.GetSynchronizationData(new DtoStream<UpdateQueryInfo>(queryInfo));
            return Task.FromResult(data == null ? null : new UpdateRestDto
            {
                QueryInfo = data.QueryInfo,
                DataItemLists = data.DataItemLists?.Select(list => new UpdateItemListRest(list.Select(item => new UpdateItemRest
                    { UniqueId = item.UniqueId, SourceId = item.SourceId, Updates = item.Updates, TypeName = item.TypeName }))
                    { CategoryId = list.CategoryId, CategoryName = list.CategoryName }).ToList()
            });
        }

        public bool SetCredentials(UserCredential userCredential)
        {
            SetAuthorization(userCredential);
            // Always returns true.
            return true;
        }

        /// <summary>
        /// Kept for the caller; the project service authenticates by the credentials header, not by these cookies.
        /// </summary>
        public bool SetAuthCookies(Dictionary<string, string> cookies)
        {
            // Always returns true; the cookies are stored by reference.
            _authCookies = cookies;
            return true;
        }

        public Dictionary<string, string> GetAuthCookies() => _authCookies;

        /// <summary>
        /// ModelVersionName becomes Name and ModelId becomes ParentModelId. Version is the fixed
        /// client string whatever the input holds, and a null input throws.
        /// </summary>
        private Assemble.Dto.Contracts.ModelVersionDto ToDto(ModelVersion modelVersion) => new Assemble.Dto.Contracts.ModelVersionDto
        {
            Guid = modelVersion.Guid,
            IsMerged = modelVersion.IsMerged,
            Name = modelVersion.ModelVersionName,
            Comments = modelVersion.Comments,
            CreatedDate = modelVersion.CreatedDate,
            CreatedBy = modelVersion.CreatedBy,
            Version = "4.21.0",
            ParentModelId = modelVersion.ModelId,
            Source = modelVersion.Source
        };

        #endregion
}
}
