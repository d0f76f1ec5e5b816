/*
 * Exposes the project service contract to callers by running each operation through a
 * ServiceClientHelper. The helper gets a proxy, an endpoint configuration name and the current
 * URL. Each wrapper declares a local result, assigns it inside a delegate and returns it, so the
 * local's starting value is what the caller gets whenever the delegate does not assign it. The
 * endpoint name is picked from the URL on every call, and URL must be set first because it is
 * lowercased unconditionally. Connection problems reported by the helper are re-raised as this
 * client's own events.
 */
using Assemble.Common.Publisher;
using Assemble.Domain.Entities;
using Assemble.Dto.Contracts;
using Assemble.Wcf.Contracts;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Assemble.Wcf.Client
{
    public class ProjectServiceClient<TService> : IAuthenticatedProjectService
        where TService : IProjectService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly string _endpointName;
        private readonly string _secureEndpointName;
        private string _url;
        /// <summary>
        /// One helper per client instance; its events are wired once in the constructor, so
        /// handlers attached to this client see every failure the helper reports.
        /// </summary>
        private readonly ServiceClientHelper<TService> _clientHelper = new ServiceClientHelper<TService>();

        public ProjectServiceClient(string endpointName, string secureEndpointName)
        {
            _endpointName = endpointName;
            _secureEndpointName = secureEndpointName;
            _clientHelper.Unautheniticated += OnUnauthenticated;
            _clientHelper.CannotConnect += OnCannotConnect;
            _clientHelper.ServiceVersionMismatch += OnServiceVersionMismatch;
        }

        public static ProjectServiceClient<TService> CreateDefault()
        {
            return new ProjectServiceClient<TService>("ProjectService", "SecureProjectService");
        }

        public void SetCredentials(string bearerToken, string email)
        {
            Logger.Debug("SetCredentials EP=" + _endpointName + " URL=" + URL);
            // The pool is cleared through a static call for the plain endpoint name and the
            // current URL, before the shared credentials are replaced for all later requests.
            ServiceClientHelper<TService>.ClearChannelPool(_endpointName, URL);
            CredentialContainer.Credentials = new Credentials { BearerToken = bearerToken, Email = email };
        }

        public string URL
        {
            get { return _url; }
            set
            {
                if (String.Compare(_url, value, true) != 0)
                {
                    _url = value;
                }
            }
        }

        protected void Call(ServiceDelegate<TService> function)
        {
            _clientHelper.Call(function, URL.ToLower().Contains("https://") ? _secureEndpointName : _endpointName, URL);
        }
        protected Task CallAsync(ServiceDelegateAsync<TService> function)
        {
            return _clientHelper.CallAsync(function, URL.ToLower().Contains("https://") ? _secureEndpointName : _endpointName, URL);
        }
        protected void CallUnsafe(ServiceDelegate<TService> function)
        {
            _clientHelper.CallUnsafe(function, URL.ToLower().Contains("https://") ? _secureEndpointName : _endpointName, URL);
        }

        protected TService OpenProxy()
        {
            // Returns the helper's proxy directly, so a call made on it does not pass through
            // Call's handling.
            return _clientHelper.OpenProxy(URL.ToLower().Contains("https://") ? _secureEndpointName : _endpointName, URL);
        }

        public bool ValidateUrl()
        {
            var result = false;
            CallUnsafe(proxy =>
            {
                // A new, unwritten DtoStream is sent here, unlike AsyncConnect, which writes the
                // authenticate flag into its stream first.
                result = proxy.Connect(new DtoStream<bool>());
            });
            return result;
        }

        public bool Connect(DtoStream<bool> authenticate)
        {
            // Stays false unless the delegate runs and the proxy returns true.
            var result = false;
            Call(proxy =>
            {
                result = proxy.Connect(authenticate);
            });
            return result;
        }

        public bool GetIsAtOrOverLicense()
        {
            var result = false;
            Call(proxy =>
            {
                result = proxy.GetIsAtOrOverLicense();
            });
            return result;
        }

        public IEnumerable<Project> GetActiveProjects(DtoStream<string> email)
        {
            IEnumerable<Project> projects = null;
            Call(proxy =>
            {
                projects = proxy.GetActiveProjects(email);
            });
            return projects;
        }

        public IEnumerable<Model> GetModelsForProject(DtoStream<int> projectId)
        {
            IEnumerable<Model> models = null;
            Call(proxy =>
            {
                models = proxy.GetModelsForProject(projectId);
            });
            return models;
        }

        public IEnumerable<Model> GetAllModelsForProject(DtoStream<int> projectId)
        {
            IEnumerable<Model> models = null;
            Call(proxy =>
            {
                models = proxy.GetAllModelsForProject(projectId);
            });
            return models;
        }

        public IEnumerable<ModelVersion> GetVersionsForModel(DtoStream<int> modelId)
        {
            IEnumerable<ModelVersion> versions = null;
            Call(proxy =>
            {
                versions = proxy.GetVersionsForModel(modelId);
            });
            return versions;
        }

        public IEnumerable<TakeoffView> GetViewsForModel(DtoStream<int> modelId)
        {
            IEnumerable<TakeoffView> views = null;
            Call(proxy =>
            {
                views = proxy.GetViewsForModel(modelId);
            });
            return views;
        }

        public Guid UploadModel(DtoStream<ModelVersionDto> modelVersion)
        {
            // Guid.Empty is returned when the delegate does not assign a result.
            var result = Guid.Empty;
            Call(proxy =>
            {
                result = proxy.UploadModel(modelVersion);
            });
            return result;
        }

        public Task<bool> UploadCategoryAsync(CategoryDtoStream dto, int categorySequenceNum)
        {
            var tcs = new TaskCompletionSource<bool>();

            try
            {
                Call(proxy =>
                {
                    // Blocking on Result means the upload finishes before Call returns, so the
                    // task this method returns is already complete. A failed proxy task surfaces
                    // here as an AggregateException inside the delegate.
                    tcs.SetResult(proxy.UploadCategoryAsync(dto, categorySequenceNum).Result);
                });
            }
            catch (Exception ex)
            {
                // Exceptions that escape Call are put on the returned task rather than thrown to
                // the caller.
                tcs.SetException(ex);
            }
           
            return tcs.Task;
        }

        public Task<string> UploadCategoryStreamAsync(string name, bool end, int numBytes, byte[] stream, int categorySequenceNum)
        {
            var tcs = new TaskCompletionSource<string>();

            try
            {
                Call(proxy =>
                {
                    tcs.SetResult(proxy.UploadCategoryStreamAsync(name, end, numBytes, stream, categorySequenceNum).Result);
                });
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }

            return tcs.Task;
        }

        public int? CreateNewProject(DtoStream<Project> project)
        {
            // Null, rather than an id, when the delegate does not assign one.
            int? result = null;
            Call(proxy =>
            {
                result = proxy.CreateNewProject(project);
            });
            return result;
        }

        public int? CreateNewModel(DtoStream<Model> model)
        {
            int? result = null;
            Call(proxy =>
            {
                result = proxy.CreateNewModel(model);
            });
            return result;
        }

        public string GetWebApplicationUrl()
        {
            string result = string.Empty;
            Call(proxy =>
            {
                result = proxy.GetWebApplicationUrl();
            });
            return result;
        }

        public Task<bool> CompleteModelProcessingAsync(DtoStream<ModelVersionDto> modelVersionDto)
        {
            bool result = false;
            Call(proxy =>
            {
                // Blocks until the proxy task finishes. The result is wrapped afterwards, so an
                // exception Call lets through is thrown directly instead of faulting the returned
                // task as in UploadCategoryAsync.
                result = proxy.CompleteModelProcessingAsync(modelVersionDto).Result;
            });
            return Task.FromResult(result);
        }

        public VersionCheck CheckVersion(string clientVersion)
        {
            // A new, default VersionCheck is returned rather than null when the delegate does not
            // assign one.
            var result = new VersionCheck();
            Call(proxy =>
            {
                result = proxy.CheckVersion(clientVersion);
            });
            return result;
        }

        public PublisherConfiguration GetConfiguration()
        {
            var result = new PublisherConfiguration();
            Call(proxy =>
            {
                result = proxy.GetConfiguration();
            });
            return result;
        }

        public string GetIceLogonUrl()
        {
            string result = null;
            Call(proxy =>
            {
                result = proxy.GetIceLogonUrl();
            });
            return result;
        }

        #region Events
        public event EventHandler<Dto.Contracts.EventArgs.ConnectionEventArgs> Unauthenticated;
        protected virtual void OnUnauthenticated(object sender, Dto.Contracts.EventArgs.ConnectionEventArgs e)
        {
            if (Unauthenticated != null)
            {
                // The helper's sender is replaced by this client, so subscribers see the client
                // that raised the event.
                Unauthenticated(this, e);
            }
        }

        public event EventHandler<Dto.Contracts.EventArgs.ConnectionEventArgs> CannotConnect;
        protected virtual void OnCannotConnect(object sender, Dto.Contracts.EventArgs.ConnectionEventArgs e)
        {
            if (CannotConnect != null)
            {
                CannotConnect(this, e);
            }
        }

        public event EventHandler<Dto.Contracts.EventArgs.ConnectionEventArgs> ServiceVersionMismatch;
        protected virtual void OnServiceVersionMismatch(object sender, Dto.Contracts.EventArgs.ConnectionEventArgs e)
        {
            if (ServiceVersionMismatch != null)
            {
                ServiceVersionMismatch(this, e);
            }
        }
        #endregion

        public void AsyncConnect(Action<bool> callback, bool authenticate)
        {
            var dto = new DtoStream<bool>();
            // The flag is written into the stream on the calling thread, before the background
            // task starts.
            dto.WriteDto(authenticate);
            Task.Factory.StartNew(() =>
            {
                return Connect(dto);
            }).ContinueWith(task =>
            {
                // Short-circuiting skips reading Result on a faulted task, which would rethrow; a
                // failure is reported to the callback as false. The callback runs on the
                // continuation's thread, not the caller's.
                callback.Invoke(task.Exception == null && task.Result);
            });
        }


        #region Synchronization

        public UpdateDto GetSynchronizationData(DtoStream<UpdateQueryInfo> queryInfo)
        {
            UpdateDto dto = null;
            Call(proxy =>
            {
                dto = proxy.GetSynchronizationData(queryInfo);
            });
            return dto;
        }

        public Task<UpdateDto> GetSyncUpdatesAsync(DtoStream<UpdateQueryInfo> queryInfo)
        {
            // Goes through OpenProxy instead of Call, so failures are reported to the helper
            // afterwards rather than handled around the call.
            var task = OpenProxy().GetSyncUpdatesAsync(queryInfo);
            task.ContinueWith(r =>
            {
                // URL is read again when the continuation runs, and the exception is null on
                // success. The caller gets the original task, not this continuation, so it still
                // sees the proxy's result or fault.
                _clientHelper.HandleAsyncResult(URL.ToLower().Contains("https://") ? _secureEndpointName : _endpointName, URL, r.Exception);
            });
            return task;
        }

        public IEnumerable<UpdateQueryInfoItem> GetSynchronizationBatches(DtoStream<UpdateQueryInfo> queryInfo)
        {
            IEnumerable<UpdateQueryInfoItem> dtos = null;
            Call(proxy =>
            {
                dtos = proxy.GetSynchronizationBatches(queryInfo);
            }
            );
            return dtos;
        }


        #endregion

    }
}
