/*
 * Holds one server connection's state for the publisher: sign-in credentials, connection status,
 * the project list, the active project, model and view, and the model version about to be
 * processed. Projects load through a TaskTracker that runs LoadProjectsImpl. That method replaces
 * the list, restores the previous selection by name or from a stored model cookie, and then loads
 * models for the restored project. The view, model and project setters cascade upward, so setting
 * a view also selects its model and project, and each setter raises a notification when its value
 * changes. InitializeNewModelVersion or ConfirmModelVersion prepares a version before
 * StartProcessing hands it to the runtime model's processor, and SaveModelCookie records the
 * chosen project and model for a later load.
 */
#region Namespace Declarations

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Assemble.Api.Publish;
using Assemble.Common.Extensions;
using Assemble.Domain.Entities;

using ModelVersion = Assemble.Public.Data.Projects.ModelVersion;

#endregion

namespace Assemble.Publisher.Common.Models
{
    public class RepositoryModel : BindingObject
    {
        #region Member Variables

		/// <summary>
		/// Owner that supplies the dispatcher, model cookies, model handle and processor, and that
		/// receives connection failure reports.
		/// </summary>
		private readonly RuntimeModel _runtimeModel;
        /// <summary>
        /// Connection details shared with the caller; SetServer, SetBearerCredentials,
        /// SetNameOfUser and the NameOfUser getter write into it directly.
        /// </summary>
        private ConnectionInfo _connection;
        private ProjectList _projects;
        private Project _activeProject;
        private Model _activeModel;
        private TakeoffView _activeView;
        private StringList _warnings;
        /// <summary>
        /// Becomes true once a stored model cookie has been applied, and is passed to every
        /// GetModelCookie call.
        /// </summary>
        private bool _usedCookie;
        /// <summary>
        /// Cache for PrettyServer, filled on first read.
        /// </summary>
        private string _prettyServer;
        /// <summary>
        /// Email-to-name map built from project authorized users; entries are only added, never
        /// replaced or removed.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> _emailUserLookup;
        /// <summary>
        /// The in-flight LoadModelsAsync task, or null; volatile because the task's finally block
        /// clears it from another thread.
        /// </summary>
        private volatile Task _loadingModelsTask;
        /// <summary>
        /// Holds the models-loading flag together with the monitor that LoadModels enters through
        /// TryEnter.
        /// </summary>
        private readonly Sync<bool> _loadingModels;
        private volatile Task _loadingViewsTask;
        private readonly Sync<bool> _loadingViews;
        private readonly ProjectServiceHelper _serviceHelper;
        /// <summary>
        /// Runs LoadProjectsImpl; LoadingProjects reports its IsRunning state.
        /// </summary>
        private readonly TaskTracker _projectLoader;
        private CancellationToken _cancellation;

        #endregion

        #region Construction

        /// <summary>
        ///   Constructs a model with the specified connection string.
        /// </summary>
        /// <param name="connection">
        ///   A <see cref = "ConnectionInfo" /> object. The caller owns this object
        ///   and may modify it afterward to reflect updates.
        /// </param>
        internal RepositoryModel(RuntimeModel runtimeModel, ConnectionInfo connection, CancellationToken cancellation)
        {
            Guard.NotNull(runtimeModel, "runtimeModel");
            Guard.NotNull(connection, "connection");

            // The second delegate posts the LoadingProjects notification with BeginInvoke, which
            // queues it on the dispatcher thread and returns without waiting.
            _projectLoader = new TaskTracker(
                LoadProjectsImpl,
                () => runtimeModel.Dispatcher.BeginInvoke(new Action(() => { OnPropertyChanged("LoadingProjects"); })));
            // Keys compare case-insensitively under the current culture, so an address stored in
            // upper case matches the same entry as its lower-case form.
            _emailUserLookup = new System.Collections.Generic.Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);

            _runtimeModel = runtimeModel;
            _connection = connection;
            this.IsActiveModelPreset = _activeModel != null;
            _projects = new ProjectList(this);
            _warnings = new StringList();
            _loadingModels = new Sync<bool>();
            _serviceHelper = new ProjectServiceHelper(this);
            _loadingViews = new Sync<bool>();

            _cancellation = cancellation;
        }

        #endregion

        #region Properties

        #region Database

        /// <summary>
        /// Gets the runtime model.
        /// </summary>
        public RuntimeModel RuntimeModel { get { return _runtimeModel; } }

        /// <summary>
        ///   Gets or sets the projects.
        /// </summary>
        public ProjectList Projects
        {
            get { return _projects; }
            private set
            {
                // Assigning the same list again raises no notification.
                if (_projects != value)
                {
                    _projects = value;
                    OnPropertyChanged("Projects");
                }
            }
        }

        /// <summary>
        ///   Gets the Models in the Repository.
        /// </summary>
        /// <returns>
        ///   An <see cref = "IList{Model}" /> containing the Models.
        /// </returns>
        public ModelList Models
        {
            get
            {
                // Without an active project there is no model list, so callers must handle null.
                if (ActiveProject == null)
                {
                    return null;
                }

                // The cast throws InvalidCastException if the project's Models holds a different
                // list type.
                return (ModelList)ActiveProject.Models;
            }
        }

        #endregion

        #region Warnings

        /// <summary>
        ///   Gets a list containing model extraction warnings.
        /// </summary>
        /// <returns>
        ///   A <see cref = "StringList" /> containing the warnings.
        /// </returns>
        public StringList Warnings
        {
            get { return _warnings; }
        }

        #endregion

        #region ActiveProject

        /// <summary>
        ///   Gets or sets the active project.
        /// </summary>
        /// <remarks>
        ///   Sets the active project to the specified value.  If the specified
        ///   value is <c>null</c>, then the active project is cleared.
        /// </remarks>
        /// <exception cref = "InvalidOperationException">
        ///   If the specified project does not exist within the model.
        /// </exception>
        public Project ActiveProject
        {
            get { return _activeProject; }
            set
            {
                if (_activeProject != value)
                {
                    // Membership is checked against the current Projects list, so LoadProjectsImpl
                    // looks the project up in the new list by name before assigning it.
                    if ((value != null) && !Projects.Contains(value))
                    {
                        throw new InvalidOperationException("Project does not exist in this model.");
                    }

                    if (value != null)
                    {
                        Logger.Trace("Active Project changing to: {0}", value.Name);
                    }
                    else
                    {
                        Logger.Trace("Active Project clearing.");
                    }

                    _activeProject = value;

                    OnPropertyChanged("ActiveProject");
                }
            }
        }

        #endregion

        #region ActiveModel

        /// <summary>
        ///   Gets or sets the active Model.
        /// </summary>
        /// <remarks>
        ///   Sets the active Model to the specified value.  If the specified
        ///   value is <c>null</c>, then the active Model is cleared.
        /// </remarks>
        /// <exception cref = "InvalidOperationException">
        ///   If the specified model does not exist within the repository.
        /// </exception>
        public Model ActiveModel
        {
            get { return _activeModel; }
            set
            {
                if (_activeModel != value)
                {
                    // Selecting a model first selects its project; if that project isn't in
                    // Projects, the project setter throws and _activeModel keeps its old value.
                    // Clearing with null leaves the active project as it is.
                    if (value != null)
                    {
                        ActiveProject = value.Project;
                    }

                    if (value != null)
                    {
                        Logger.Trace("Active Model changing to: {0}", value.Name);
                    }
                    else
                    {
                        Logger.Trace("Active Model clearing.");
                    }

                    _activeModel = value;

                    OnPropertyChanged("ActiveModel");
                }
            }
        }

        #endregion

        #region ActiveView

        /// <summary>
        ///   Gets or sets the active TakeoffView.
        /// </summary>
        /// <remarks>
        ///   Sets the active TakeoffView to the specified value.  If the specified
        ///   value is <c>null</c>, then the active TakeoffView is cleared.
        /// </remarks>
        public TakeoffView ActiveView
        {
            get { return _activeView; }
            set
            {
                if (_activeView != value)
                {
                    // A non-null view selects its model, which in turn selects that model's
                    // project, so one assignment updates all three levels.
                    if (value != null)
                    {
                        ActiveModel = value.Model;
                        Logger.Trace("Active view changing to: {0}", value.Name);
                    }
                    else
                    {
                        Logger.Trace("Active view clearing.");
                    }

                    _activeView = value;
                    OnPropertyChanged("ActiveView");
                }
            }
        }
        #endregion

        #region IsActiveModelPreset

        public bool IsActiveModelPreset { get; set; }

        #endregion

        #region ModelVersion

        /// <summary>
        ///   Gets the active model version
        /// </summary>
        public ModelVersion ModelVersion { get; private set; }

        #endregion

        #endregion

        #region Repository

        public string Server {
            get { return _connection.Server; }
        }

        public string PrettyServer {
            get
            {
                if (string.IsNullOrEmpty(_prettyServer))
                {
                    // Computed once from Server and cached, so later reads return the cached text.
                    _prettyServer = ConnectionInfo.GetPrettyServerName(this.Server);
                }

                return _prettyServer;
            }
        }

        public string BearerToken {
            get { return _connection.BearerToken; }
        }

        public string Email {
            get { return _connection.Email; }
        }

        public string NameOfUser
        {
            get
            {
                // The name is resolved lazily on first read, written back into the shared
                // connection and announced. If the lookup has no entry, the email itself becomes
                // the stored name.
                if (string.IsNullOrEmpty(_connection.NameOfUser))
                {
                    _connection.NameOfUser = this.ResolveNameOfUser(_connection.Email);
                    OnPropertyChanged("NameOfUser");
                }

                return _connection.NameOfUser;
            }
        }

        public bool IsAdmin {
            // False whenever the configuration or its user configuration is missing, for example
            // right after SetServer drops it.
            get { return _serviceHelper.PublisherConfiguration != null && _serviceHelper.PublisherConfiguration.UserConfiguration != null && _serviceHelper.PublisherConfiguration.UserConfiguration.IsAdministrator; }
        }

        public string WebAppUrl { get; set; }
        #endregion

        #region Status

        public void UpdateConnectionStatus(RepositoryConnectionStatus status, string detail = null)
        {
            // A version mismatch is stored without notifications or a failure report. It is
            // checked before the signed-out case, so it takes effect even with no bearer token.
            if (status == RepositoryConnectionStatus.VersionMismatch)
            {
                ConnectionStatus = status;
                ConnectionStatusDetail = detail;
                return;
            }

            // With no bearer token the status resets to Unknown, the detail is left unchanged and
            // no failure is reported.
            if (string.IsNullOrEmpty(BearerToken))
            {
                // Logged out should be cleared.
                ConnectionStatus = RepositoryConnectionStatus.Unknown;
                OnPropertyChanged("ConnectionStatus");
                OnPropertyChanged("IsConnected");
                return;
            }

            Logger.Trace("Updating repository connection status.  [Status={0}, Detail={1}]", status, detail ?? "NULL");
            // The derived flags are captured before the status changes, so notifications fire only
            // for flags that actually flip. For example, moving from Connected to a problem status
            // raises ConnectionStatus, IsConnected and HasProblem.
            var initialIsConnected = this.IsConnected;
            var initialHasProblem = this.HasProblem;

            if (ConnectionStatus != status)
            {
                ConnectionStatus = status;
                OnPropertyChanged("ConnectionStatus");
            }

            if (this.IsConnected != initialIsConnected)
            {
                OnPropertyChanged("IsConnected");
            }

            if (this.HasProblem != initialHasProblem)
            {
                OnPropertyChanged("HasProblem");
            }

            // Details are compared case-insensitively, so a detail that differs only in letter
            // case is not stored and raises no notification.
            if (string.Compare(ConnectionStatusDetail, detail, true) != 0)
            {
                ConnectionStatusDetail = detail;
                OnPropertyChanged("ConnectionStatusDetail");
            }

            // The failure is reported on every call that ends in a problem state, not only on the
            // transition into one.
            if (HasProblem)
            {
                _runtimeModel.OnConnectionFailure(this);
            }
        }

        public RepositoryConnectionStatus ConnectionStatus { get; private set; }

        public string ConnectionStatusDetail { get; private set; }

        public bool HasProblem
        {
            // Relies on enum order: any status whose underlying value exceeds Connected counts as
            // a problem, so new members have to be placed with this in mind.
            get { return ConnectionStatus > RepositoryConnectionStatus.Connected; }
        }

        public bool IsConnected
        {
            get { return ConnectionStatus == RepositoryConnectionStatus.Connected; }
        }
        

        /// <summary>
        /// Its changes are announced by the callback handed to the tracker in the constructor.
        /// </summary>
        public bool LoadingProjects { get { return _projectLoader.IsRunning;  } }

        public bool LoadingModels {
            get { return _loadingModels.SyncValue; }
            set
            {
                // Raises LoadingModels only on a real change; LoadModels writes the Sync value
                // directly and bypasses this setter.
                if (_loadingModels.Value != value)
                {
                    _loadingModels.Value = value;
                    OnPropertyChanged("LoadingModels");
                }
            }
        }

        public bool LoadingViews {
            get { return _loadingViews.SyncValue; }
            set
            {
                if (_loadingViews.Value != value)
                {
                    _loadingViews.Value = value;
                    OnPropertyChanged("LoadingViews");
                }
            }
        }

        #endregion

        #region PublisherConfiguration

        public Assemble.Dto.Contracts.PublisherConfiguration ServiceConfiguration
        {
            get { return this._serviceHelper.PublisherConfiguration; }
        }
        #endregion
        #region Connection Methods

        /// <summary>
        ///   Gets information about the connection to the server.
        /// </summary>
        /// <returns>
        ///   A <see cref = "ConnectionInfo" /> object.
        ///   The calling code owns this object and may modify it.
        /// </returns>
        public ConnectionInfo GetConnectionInfo()
        {
            // Returns a newly constructed ConnectionInfo built from _connection, not the shared
            // instance.
            return new ConnectionInfo(_connection);
        }

        /// <summary>
        ///   Sets the server address.
        /// </summary>
        /// <param name = "newServer">
        ///   A  <see cref = "string" />  containing the new server address.
        /// </param>
        public void SetServer(string newServer)
        {
            if (_connection.Server != newServer)
            {
                _connection.Server = newServer;
                // Dropping the configuration obtained for the old server makes IsAdmin false and
                // ServiceConfiguration null.
                _serviceHelper.PublisherConfiguration = null;
                OnPropertyChanged("Server");
            }
        }

        /// <summary>
        ///   Sets the Dedicated WebApp bearer token
        /// </summary>
        /// <param name = "bearerToken">
        ///   A  <see cref = "string" />  contianing the Bearer Token of the dedicated WebApp User linked to this Publisher Seat/Plugin
        /// </param>
        public void SetBearerCredentials(string bearerToken, string email)
        {
            // While the status is NoProjectsNotAdministrator, credential changes are ignored
            // entirely, including the empty credentials passed on sign-out.
            if (this.ConnectionStatus != RepositoryConnectionStatus.NoProjectsNotAdministrator)
            {
                _connection.BearerToken = bearerToken;
                _connection.Email = email;

                OnPropertyChanged("BearerToken");
                OnPropertyChanged("Email");

                // An empty token means signed out: UpdateConnectionStatus resets the status to
                // Unknown through its signed-out branch, and the active model and project are
                // cleared.
                if (string.IsNullOrEmpty(_connection.BearerToken))
                {
                    UpdateConnectionStatus(RepositoryConnectionStatus.Unknown);
                    ClearActivity();
                }
            }
        }

        public void SetNameOfUser(string newName)
        {
			if (_connection.NameOfUser != newName)
			{
				_connection.NameOfUser = newName;
				OnPropertyChanged("NameOfUser");
			}
		}

		#endregion

		#region Activity

		/// <summary>
		///   Clears the Activity, Model and Project from the Repository.
		/// </summary>
		public void ClearActivity()
		{
			// The model is cleared before the project because clearing does not cascade;
			// ActiveView is left as it is.
			ModelVersion = null;
			ActiveModel = null;
			ActiveProject = null;
		}

		#endregion

		#region Load Methods
		#region Extractions

		public TakeoffViewList GetViews(Model model)
        {
            if (model != null)
            {
                Logger.Trace("Getting views for model {0}...", model.Name);
                OnPropertyChanged("Views");
                Logger.Trace("...done getting views for {0}.", model.Name);
            }

            return null;
        }

        public void LoadViews(Model model)
        {
            Guard.NotNull(model, "model");
            // A caller that cannot enter returns at once without loading. The finally resets the
            // flag and releases the monitor on SyncRoot held by the successful TryEnter, even if
            // loading throws.
            if (_loadingViews.TryEnter())
            {
                try
                {
                    _loadingViews.Value = true;
                    this.GetViews(model);
                }
                finally
                {
                    _loadingViews.Value = false;
                    System.Threading.Monitor.Exit(_loadingViews.SyncRoot);
                }
            }
        }

        public void LoadViewsAsync(Model model)
        {
            // Only one background view load runs at a time, and a call made while one is pending
            // is dropped. Views is raised after the load and LoadingViews in the finally, both
            // through the dispatcher.
            if (_loadingViewsTask == null)
            {
                _loadingViewsTask =
                    Task.Factory.StartNew(
                        () =>
                        {
                            try
                            {
                                this.LoadViews(model);

                                _runtimeModel.Dispatcher.InvokeIfNeeded(
                                    () => { this.OnPropertyChanged("Views"); });
                            }
                            finally
                            {
                                _loadingViewsTask = null;

                                _runtimeModel.Dispatcher.InvokeIfNeeded(
                                    () => { this.OnPropertyChanged("LoadingViews"); });
                            }
                        });
            }
        }

        /// <summary>
        ///   Gets the models.
        /// </summary>
        /// <returns>
        ///   A <see cref = "IList{Model}" /> containing the models.
        /// </returns>
        public ModelList GetModels(Project project)
        {
            if (project != null)
            {
                Logger.Trace("Getting models for {0}...", project.Name);
                var models = new ModelList();
                models.ForEach(m => m.Project = project);
                project.Models = models;

                OnPropertyChanged("Models");
                // The current model is captured before the project's list is replaced, so it can
                // be matched again in the new list.
                var activeModel = ActiveModel;
                var modelCookie = _runtimeModel.ModelCookies.GetModelCookie(
                    _connection.Guid, 
                    _runtimeModel.ModelHandle, 
                    _usedCookie);
                // A stored cookie is consulted only when no model was already active.
                if (activeModel != null)
                {
                    // Matching uses case-insensitive names. No match clears the active model, and
                    // two models whose names differ only in case make SingleOrDefault throw
                    // InvalidOperationException.
                    ActiveModel =
                        project.Models.SingleOrDefault(
                            m => m.Name.EqualsCI(activeModel.Name));
                }
                else if (modelCookie != null)
                {
                    // Uses the cookie's model Id, marks the selection as preset and records that
                    // the cookie has been applied.
                    ActiveModel =
                        project.Models.SingleOrDefault(m => m.Id == modelCookie.ModelId);
                    IsActiveModelPreset = true;
                    _usedCookie = true;
                }

                Logger.Trace("...done getting models for {0}.", project.Name);

                return models;
            }

            return null;
        }

        public void LoadProjects(bool async = true)
        {
            // The async flag is passed through to the tracker, which decides how LoadProjectsImpl
            // is run.
            _projectLoader.Run(async);
        }

        private void LoadProjectsImpl(ManualResetEventSlim startedEvent)
        {
            try
            {
                // Signalled before any service call, so a waiter is released as soon as loading
                // begins rather than when it ends.
                startedEvent.Set();

                Logger.Trace("LoadProjects(): Loading projects for {0}...", this.Server);

                // WebAppUrl is refreshed on every project load, before the project list is built.
                WebAppUrl = _serviceHelper.CallService<string>(p => p.GetWebApplicationUrl());

                var projects = new ProjectList(this);
				// An empty list for a connected non-administrator becomes a status with an
				// explanatory detail, and the existing Projects list and selection are left
				// untouched.
				if (projects.Count == 0 && ConnectionStatus == RepositoryConnectionStatus.Connected && !this._serviceHelper.PublisherConfiguration.UserConfiguration.IsAdministrator)
				{
					UpdateConnectionStatus(RepositoryConnectionStatus.NoProjectsNotAdministrator, "You do not have access to any projects and you do not have privileges to create projects.  Please contact your project administrator to gain access.");
				}
				else
                {
                    projects.Sort(p => p.Name);

                    // Remember the state.
                    var activeProject = ActiveProject;
                    var activeModel = ActiveModel;
                    // The cookie is read before Projects is replaced and is applied only when no
                    // project was active.
                    var modelCookie = _runtimeModel.ModelCookies.GetModelCookie(_connection.Guid, _runtimeModel.ModelHandle, _usedCookie);

                    // The email lookup is filled from the new list before Projects is replaced,
                    // and it keeps entries from earlier loads.
                    RefreshEmailUserLookup(projects);
                    this.Projects = projects;

                    // Restore the state.
                    if (activeProject != null)
                    {
                        // Matched by case-insensitive name because the ActiveProject setter only
                        // accepts members of the new list; no match clears the selection.
                        ActiveProject = projects.FirstOrDefault(p => p.Name.EqualsCI(activeProject.Name));
                    }
                    else if (modelCookie != null)
                    {
                        ActiveProject = projects.FirstOrDefault(p => p.Id == modelCookie.ProjectId);
                    }

                    if (ActiveProject != null)
                    {
                        // Models load synchronously here; if another model load holds the monitor,
                        // this call does nothing.
                        LoadModels(ActiveProject);
                    }

                    // Marked as used whenever a cookie existed, even if it matched no project.
                    if (modelCookie != null)
                    {
                        _usedCookie = true;
                    }
                }

                Logger.Trace("LoadingProjects(): ...done getting projects for {0}.", this.Server);
            }
            catch (Exception ex)
            {
                // Logged and rethrown, so the failure still propagates to the caller.
                Logger.Error("An exception occured in RepositoryModel.LoadProjectsImpl().\n{0}", ex.VerboseException());
				throw;
            }
        }

        public void LoadModels(Project project)
        {
            Guard.NotNull(project, "project");

            // Same entry pattern as LoadViews: a concurrent caller returns without loading, and
            // the finally resets the flag and releases the monitor even on failure.
            if (_loadingModels.TryEnter())
            {
                try
                {
                    // Writing the Sync value directly raises no LoadingModels here;
                    // LoadModelsAsync raises it once its task ends.
                    _loadingModels.Value = true;
                    this.GetModels(project);
                }
                finally
                {
                    _loadingModels.Value = false;
                    System.Threading.Monitor.Exit(_loadingModels.SyncRoot);
                }
            }
        }

        public void LoadModelsAsync(Project project)
        {
            // At most one background model load runs at a time; the finally clears the field so
            // that a later call can start another.
            if (_loadingModelsTask == null)
            {
                _loadingModelsTask =
                    Task.Factory.StartNew(
                        () =>
                        {
                            try
                            {
                                this.LoadModels(project);
                            }
                            finally
                            {
                                _loadingModelsTask = null;

                                _runtimeModel.Dispatcher.InvokeIfNeeded(
                                    () => { this.OnPropertyChanged("LoadingModels"); });
                            }
                        });
            }
        }
        #endregion
        #endregion

        #region Service Calls

        public string GetIceLoginUrl()
        {
            return this._serviceHelper.CallServiceAnonymously(p => p.GetIceLogonUrl());
        }

        public Assemble.Dto.Contracts.VersionCheck CheckVersion()
        {
            return this._serviceHelper.CallServiceAnonymously(p => p.CheckVersion("5.1.1"));
        }

        public bool TestConnection()
        {
            try
            {
                this._serviceHelper.IsTestingConnection = true;
                // The testing flag is reset in finally, so it does not stay set if Connect throws.
                return this._serviceHelper.CallService(p => p.Connect(true, "Insight"));
            }
            finally
            {
                this._serviceHelper.IsTestingConnection = false;
            }
        }
        #endregion

        #region ModelVersion
        /// <summary>
        ///   Initializes a new model version.
        /// </summary>
        /// <param name="name">
        ///   A <see cref="string"/> representing the name of the version.
        /// </param>
        /// <param name="comments">
        ///   Any comments associated with the new version.
        /// </param>
        /// <exception cref = "InvalidOperationException">
        ///   If the there is not an active model.
        /// </exception>
        public void InitializeNewModelVersion(string name, string comments)
        {
            Guard.NotNullOrEmpty(name, "name");
            // Null comments become an empty string, so the version never carries null comments.
            comments = comments ?? string.Empty;

            var model = ActiveModel;
            if (model == null)
            {
                throw new InvalidOperationException("There must be an active model.");
            }

            // A fresh Guid and the local creation time identify the new version. It replaces any
            // version prepared earlier, and StartProcessing requires one to be present.
            this.ModelVersion = new ModelVersion()
            {
                Guid = Guid.NewGuid(),
                ModelVersionName = name,
                Comments = comments,
                Source = "Publisher",
                CreatedBy = this.Email,
                CreatedDate = DateTime.Now,
                ModelId = model.Id
            };

            Logger.Trace("Initialized a new model version ({0}) for {1} (ID={2}).", this.ModelVersion.ModelName, model.Name, model.Id);
        }

        /// <summary>
        ///   Confirms the model version, so that it has all the properties it needs.
        /// </summary>
        /// <exception cref = "InvalidOperationException">
        ///   If there is not an active model or version.
        /// </exception>
        public void ConfirmModelVersion()
        {
            var model = this.ActiveModel;
            if (model == null)
            {
                throw new InvalidOperationException("There must be an active model.");
            }

            var version = model.ActiveVersion;
            if (version == null)
            {
                throw new InvalidOperationException("There must be an active model version.");
            }

            // Built from the model's active version instead of a new one, so it keeps that
            // version's Id, author and date; ModelName and ProjectName are taken from the model
            // and its project.
            var modelVersion = new ModelVersion
            {
                Id = version.Id,
                ModelVersionName = version.Name,
                Comments = version.Comments,
                Source = "Publisher",
                CreatedBy = version.CreatedBy,
                CreatedDate = version.CreatedDate,

                ModelId = model.Id,
                ModelName = model.Name,
                ProjectName = model.Project.Name
            };

            this.ModelVersion = modelVersion;

            Logger.Trace("Confirmed model version ({0}) for {1} (ID={2}).", this.ModelVersion.ModelName, model.Name, model.Id);
        }
        #endregion

        #region Service Access

        /// <summary>
        /// Starts the model process.
        /// </summary>
        public void StartProcessing()
        {
            // InitializeNewModelVersion or ConfirmModelVersion must have run first.
            if (this.ModelVersion == null)
            {
                throw new InvalidOperationException("Model version must be initialized.");
            }

            this.RuntimeModel.ModelProcessor.Process(this.ModelVersion, this.ServiceConfiguration);
        }
        #endregion

        #region Model Cookie
        public bool SaveModelCookie()
        {
            var model = this.ActiveModel;
            if (model != null)
            {
                var cookie = _runtimeModel.ModelCookies.GetModelCookie(
                    _connection.Guid, 
                    _runtimeModel.ModelHandle, 
                    _usedCookie);
                // An existing cookie for this connection and handle is updated in place; otherwise
                // a new cookie is added with the handle, connection Guid, project Id and model Id.
                if (cookie != null)
                {
                    cookie.ModelId = model.Id;
                    cookie.ProjectId = model.Project.Id;
                }
                else
                {
                    _runtimeModel.ModelCookies.Add(new ModelCookie(
                        _runtimeModel.ModelHandle,
                        _connection.Guid,
                        model.Project.Id,
                        model.Id));
                }

                // True whenever a model was active, whether the cookie was updated or added; false
                // when nothing is selected.
                return true;
            }

            return false;
        }
        #endregion

        public override string ToString()
        {
            return string.Format("RepositoryModel [Connection={0}@{1}]", _connection.Email, _connection.Server);
        }

        /// <summary>
        /// Returns NameOfUser, as resolved using the EmailUserLookup.
        /// </summary>
        public string ResolveNameOfUser(string email)
        {
            // Unknown emails fall back to the email itself. A null email makes the dictionary
            // throw ArgumentNullException.
            if (_emailUserLookup.TryGetValue(email, out var result))
            {
                return result;
            }

            return email;
        }
        
        private void RefreshEmailUserLookup(System.Collections.Generic.IEnumerable<Project> projects)
        {
            foreach (var project in projects)
            {
                if (project.AuthorizedUsers != null)
                {
                    foreach (var user in project.AuthorizedUsers)
                    {
                        // The first name seen for an email wins, so a later project that lists the
                        // same email with another name does not replace it.
                        if (!_emailUserLookup.ContainsKey(user.Email))
                        {
                            _emailUserLookup[user.Email] = user.Name;
                        }
                    }
                }
            }

            // Ensures the signed-in user resolves. If no project lists their email, NameOfUser is
            // used, and when no name is stored that getter falls back to the email, which maps the
            // email to itself.
            if (!_emailUserLookup.ContainsKey(this.Email))
            {
                _emailUserLookup[this.Email] = this.NameOfUser;
            }
            
            Logger.Info("Updated EmailUserLookup.  {0} users were identified.", _emailUserLookup.Count);
        }
    }
}
