/*
 * Answers publish-service calls with fixed values and makes no network contact. Connect calls
 * succeed, lookups return null, URL checks return true, and UploadModel echoes the Guid it is
 * given. The class implements IPublishRestfulService twice over. Code holding a NullProjectService
 * reference reaches the public stubs. Code holding an IPublishRestfulService reference reaches the
 * explicit members, and every one of those throws NotImplementedException. The only state kept is
 * the settable URL, Projects and VersionCheck properties plus the token and email stored by
 * SetCredentials.
 */
using System;
using Assemble.Dto.Contracts;
using Assemble.Public.Data.Projects;
using System.Collections.Generic;
using Assemble.Api.Auth;
using Assemble.Api.Publish;
using Assemble.Dto.Contracts.EventArgs;

namespace Assemble.Publisher.Common
{
    public sealed class NullProjectService:IAuthenticatedPublishService, IPublishRestfulService
    {
        /// <summary>
        /// Both start as empty strings and change only through SetCredentials(string, string).
        /// </summary>
        private string _bearerToken = string.Empty;
        private string _email = string.Empty;

        public string URL { get; set; }

        /// <summary>
        /// These public events are separate from the explicit interface events below. Subscribing
        /// through the class type lands here. Subscribing through IPublishRestfulService calls
        /// accessors that throw.
        /// </summary>
        public event EventHandler<ConnectionEventArgs> Unauthenticated;
        public event EventHandler<ConnectionEventArgs> CannotConnect;
        public event EventHandler<ConnectionEventArgs> ServiceVersionMismatch;

        public NullProjectService()
        {
        }

        #region IPublishService Members
        event EventHandler<ConnectionEventArgs> IPublishRestfulService.Unauthenticated
        {
            add { throw new NotImplementedException(); }
            remove { throw new NotImplementedException(); }
        }
        
        event EventHandler<ConnectionEventArgs> IPublishRestfulService.CannotConnect
        {
            add { throw new NotImplementedException(); }
            remove { throw new NotImplementedException(); }
        }

        event EventHandler<ConnectionEventArgs> IPublishRestfulService.ServiceVersionMismatch
        {
            add { throw new NotImplementedException(); }
            remove { throw new NotImplementedException(); }
        }

        /// <summary>
        /// The public URL auto-property holds a value, but reading or writing URL through the
        /// interface throws instead.
        /// </summary>
        string IPublishRestfulService.URL
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        string IPublishRestfulService.UserEmail => throw new System.NotImplementedException();

        public IList<Project> Projects
        {
            get;
            set;
        }

        public VersionCheck VersionCheck { get; set; }

        /// <summary>
        /// Returns true for any URL state. The URL property is not consulted.
        /// </summary>
        public bool ValidateUrl() => true;

        public bool LocatePublishService(string siteName) => true;

        /// <summary>
        /// Returns a null task, not a completed one, so a caller must check for null before
        /// awaiting it.
        /// </summary>
        public System.Threading.Tasks.Task<long> GetCategoryChunkSize() => null;

        public bool GetPublishWithRestFlag() => true;

        public UserCredential GetUserCredential() => null;

        public bool Connect() => true;

        public bool Connect(bool authenticate, string clientId) => true;

        /// <summary>
        /// There is no await, so the method runs synchronously and returns an already-completed
        /// task holding true.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> ConnectAsync(bool authenticate, string clientId)
        {
            return true;
        }

        /// <summary>
        /// Invokes the callback at once on the calling thread with true. A null callback is simply
        /// skipped.
        /// </summary>
        public void AsyncConnect(Action<bool> callback, bool authenticate)
        {
            callback?.Invoke(true);
        }

        /// <summary>
        /// Returns null rather than an empty sequence, and the Projects property is not used.
        /// Callers must null-check before enumerating.
        /// </summary>
        public IEnumerable<Project> GetActiveProjects() => null;

        public bool GetIsAtOrOverLicense() => false;
        
        public IEnumerable<Model> GetModelsForProject(int projectId) => null;

        /// <summary>
        /// Forwards to GetModelsForProject, so it also yields null.
        /// </summary>
        public IEnumerable<Model> GetAllModelsForProject(int projectId) => GetModelsForProject(projectId);

        public IEnumerable<ModelVersion> GetVersionsForModel(int modelId) => null;

        public IEnumerable<ModelView> GetViewsForModel(int modelId) => null;

        /// <summary>
        /// Echoes the caller's Guid back. A null argument makes the property read throw
        /// NullReferenceException.
        /// </summary>
        public Guid UploadModel(ModelVersionDto modelVersion) => modelVersion.Guid;

        public int? CreateNewProject(Project project) => null;

        public int? CreateNewModel(Model model) => null;

        public bool UploadCategory(Category category) => true;

        /// <summary>
        /// Hands back a fixed blank page address so callers get a non-null URL.
        /// </summary>
        public string GetWebApplicationUrl() => "about:blank";

        /// <summary>
        /// The throw happens on the call itself, not inside a returned task. A caller doing
        /// CompleteModelProcessingAsync(v).Wait() therefore gets a FaultException directly instead
        /// of an AggregateException.
        /// </summary>
        public System.Threading.Tasks.Task<bool> CompleteModelProcessingAsync(ModelVersion modelVersion)
            => throw new System.ServiceModel.FaultException<EmptyModelVersionFault>(new EmptyModelVersionFault("No data"));

        /// <summary>
        /// Returns the preset VersionCheck when one is set, otherwise a fresh default instance on
        /// each call. clientVersion is ignored.
        /// </summary>
        public VersionCheck CheckVersion(string clientVersion) => VersionCheck ?? new VersionCheck();

        public bool UpdateRequired() => false;

        /// <summary>
        /// Each call builds a new default configuration, so changes to one result are not seen by
        /// later calls.
        /// </summary>
        public PublisherConfiguration GetConfiguration() => new PublisherConfiguration();

        public IEnumerable<UpdateQueryInfoItem> GetSynchronizationBatches(UpdateQueryInfo queryInfo)
            => null;

        public string GetIceLogonUrl()
        {
            return null;
        }

        /// <summary>
        /// Stores both values as given, nulls included, and reports success unconditionally.
        /// </summary>
        public bool SetCredentials(string bearerToken, string email) {
            _bearerToken = bearerToken;
            _email = email;
            return true;
        }

        /// <summary>
        /// Unlike GetCategoryChunkSize, the task itself is non-null. It completes at once with a
        /// null result.
        /// </summary>
        public async System.Threading.Tasks.Task<UpdateRestDto> GetSynchronizationDataAsync(UpdateQueryInfo queryInfo)
        {
            return null;
        }

        /// <summary>
        /// Returns no IAsyncResult and never invokes the callback, so callers waiting on the
        /// callback get no signal.
        /// </summary>
        public IAsyncResult BeiginGetSynchronizationData(UpdateQueryInfo queryInfo, AsyncCallback callback, object state)
        {
            return null;
        }

        /// <summary>
        /// Not marked async, so NotImplementedException is thrown at the call rather than stored in
        /// a task.
        /// </summary>
        public System.Threading.Tasks.Task<bool> UploadCategoryAsync(Category dto, int modelVersionId, int categorySequenceNum)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Marked async, so NotImplementedException is captured in the returned faulted task and
        /// surfaces only when that task is awaited or waited on.
        /// </summary>
        public async System.Threading.Tasks.Task<string> UploadCategoryStreamAsync(string name, bool end, int numBytes, byte[] stream, int categoryNum)
        {
            throw new System.NotImplementedException();
        }

        #endregion

        #region IAuthenticationService implementation.

        /// <summary>
        /// Interface-typed callers land in this region. For example, ValidateUrl returns true on a
        /// NullProjectService reference but throws through IPublishRestfulService.
        /// </summary>
        bool IPublishRestfulService.LocatePublishService(string siteName)
        {
            throw new System.NotImplementedException();
        }

        bool IPublishRestfulService.ValidateUrl()
        {
            throw new System.NotImplementedException();
        }

        bool IPublishRestfulService.Connect(bool authenticate, string clientid)
        {
            throw new System.NotImplementedException();
        }

        bool IPublishRestfulService.GetIsAtOrOverLicense()
        {
            throw new System.NotImplementedException();
        }

        IEnumerable<Project> IPublishRestfulService.GetActiveProjects()
        {
            throw new System.NotImplementedException();
        }

        IEnumerable<Model> IPublishRestfulService.GetModelsForProject(int projectId)
        {
            throw new System.NotImplementedException();
        }

        IEnumerable<Model> IPublishRestfulService.GetAllModelsForProject(int projectId)
        {
            throw new System.NotImplementedException();
        }

        IEnumerable<ModelVersion> IPublishRestfulService.GetVersionsForModel(int modelId)
        {
            throw new System.NotImplementedException();
        }

        IEnumerable<ModelView> IPublishRestfulService.GetViewsForModel(int modelId)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// The interface version takes a ModelVersion, while the public stub takes a
        /// ModelVersionDto and returns its Guid.
        /// </summary>
        Guid IPublishRestfulService.UploadModel(ModelVersion modelVersion)
        {
            throw new System.NotImplementedException();
        }

        int? IPublishRestfulService.CreateNewProject(Project project)
        {
            throw new System.NotImplementedException();
        }

        int? IPublishRestfulService.CreateNewModel(Model model)
        {
            throw new System.NotImplementedException();
        }

        System.Threading.Tasks.Task<bool> IPublishRestfulService.UploadCategoryAsync(CategoryDto category, int modelVersionId, int categorySequenceNum)
        {
            throw new System.NotImplementedException();
        }

        System.Threading.Tasks.Task<string> IPublishRestfulService.UploadCategoryStreamAsync(string name, bool end, int numBytes, byte[] stream, int categorySequenceNum)
        {
            throw new System.NotImplementedException();
        }

        string IPublishRestfulService.GetWebApplicationUrl()
        {
            throw new System.NotImplementedException();
        }

        string IPublishRestfulService.GetIceLogonUrl()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Through the interface, this throws NotImplementedException rather than the
        /// FaultException thrown by the public method.
        /// </summary>
        System.Threading.Tasks.Task<bool> IPublishRestfulService.CompleteModelProcessingAsync(ModelVersion modelVersion)
        {
            throw new System.NotImplementedException();
        }

        VersionCheck IPublishRestfulService.CheckVersion(string clientVersion)
        {
            throw new System.NotImplementedException();
        }

        PublisherConfiguration IPublishRestfulService.GetConfiguration()
        {
            throw new System.NotImplementedException();
        }

        System.Threading.Tasks.Task<IEnumerable<UpdateQueryInfoItem>> IPublishRestfulService.GetSynchronizationBatchesAsync(UpdateQueryInfo queryInfo)
        {
            throw new System.NotImplementedException();
        }

        System.Threading.Tasks.Task<UpdateRestDto> IPublishRestfulService.GetSynchronizationDataAsync(UpdateQueryInfo queryInfo)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// The interface form takes a UserCredential. Only the public string-pair overload stores
        /// credentials.
        /// </summary>
        bool IPublishRestfulService.SetCredentials(UserCredential userCredential)
        {
            throw new System.NotImplementedException();
        }

        void IPublishRestfulService.AsyncConnect(Action<bool> callback, bool authenticate)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Public members with no stub behaviour: both cookie methods throw NotImplementedException
        /// on any input.
        /// </summary>
        public bool SetAuthCookies(Dictionary<string, string> cookie)
        {
            throw new System.NotImplementedException();
        }

        public Dictionary<string, string> GetAuthCookies()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Logout has no public counterpart, so it is reachable only through the interface, where
        /// it throws.
        /// </summary>
        bool IPublishRestfulService.Logout()
        {
            throw new System.NotImplementedException();
        }

        #endregion
    }
}
