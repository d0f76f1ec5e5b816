#region Namespace Declarations

using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Threading;

using Assemble.Api.Publish;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.Interfaces;
using Assemble.Public.Data.Projects;

using ModelVersion = Assemble.Public.Data.Projects.ModelVersion;

using Assemble.Domain.Utility;

#endregion

namespace Assemble.Publisher.Common.Models
{
    /// <summary>
    ///   Exposes the main API for the Publisher plugin suitable for calling from within the plugin.
    /// </summary>
    public class RuntimeModel : BindingObject
    {
        #region Member Variables

        private RepositoryModel _activeRepository;
        private bool _isActiveRepositoryLocked;
        private readonly Sync<bool> _initialized;
        private readonly CancellationToken _cancellation;
        #endregion

        #region Constructor

        /// <summary>
        /// Must be built on the UI thread. The current thread's dispatcher is captured for all
        /// later UI updates.
        /// </summary>
        public RuntimeModel(
            string pluginName,
            string modelName,
            IAuthenticatedPublishService service,
            CancellationToken cancellation,
            IConfigurationProvider configurationProvider = null,
            Assemble.Publisher.Common.Service.IModelProcessor modelProcessor = null)
        {
            Guard.NotNullOrEmpty(pluginName, "pluginName");

            this.Dispatcher = Dispatcher.CurrentDispatcher;
            this.ManditoryFeatures = new List<PublisherFeature>() { PublisherFeature.Publish };
            this.PluginName = pluginName;
            this.ModelName = modelName;
            _cancellation = cancellation;

            _initialized = new Sync<bool>();
            this.PublishRestfulService = service ?? new NullProjectService();
            this.ConfigurationProvider = configurationProvider ?? new NullConfigurationProvider();
            this.ModelProcessor = modelProcessor ?? new NullModelProcessor(this);

            RecentlyUsedConnections = new ConnectionInfoList();
            ModelCookies = new ModelCookieList();
            InitializationErrors = new InitializationErrorList();

            _initialized.Value = false;

            // After each upload the active model choice is remembered for this document.
            this.ModelProcessor.UploadedModel += (sender, e) => {
                if (_activeRepository != null) { _activeRepository.SaveModelCookie(); }
            };

            // An empty handler means SignOut can raise SignedOut without a null check.
            this.SignedOut += (sender, e) => { };
        }

        #endregion

        #region Properties

        #region Current Repository 

        /// <summary>
        /// Gets or sets a value indicating whether the switching between repositories is allowed.
        /// </summary>
        /// <value>
        /// <c>true</c> if the repository switching is not allowed; <c>false</c> if the repository switching is allowed.
        /// </value>
        public bool IsActiveRepositoryLocked
        {
            get { return _isActiveRepositoryLocked; }
            set
            {
                if (_isActiveRepositoryLocked != value)
                {
                    _isActiveRepositoryLocked = value;
                    OnPropertyChanged("IsActiveRepositoryLocked");
                }
            }
        }

        /// <summary>
        /// Gets or sets the active repository.
        /// </summary>
        /// <value>
        /// The active repository.
        /// </value>
        public RepositoryModel ActiveRepository
        {
            get
            {
                // Reading this can run Initialize. The first read may load saved settings and
                // create a repository.
                this.Initialize();
                return _activeRepository;
            }

            set
            {
                // Setting the repository always unlocks switching, even when the value does not
                // change.
                this.Initialize();
                this.IsActiveRepositoryLocked = false;

                if (_activeRepository != value)
                {
                    if (value != null)
                    {
                        // Projects start loading before the field is assigned and the selection is
                        // cleared. LoadProjects defaults to a background run, but a synchronous
                        // load would have its restored selection wiped by ClearActivity below.
                        value.LoadProjects();
                    }

                    _activeRepository = value;

                    // Need to clear out the Repository-specific data.
                    if (value != null)
                    {
                        value.ClearActivity();
                    }

                    Logger.Trace("Current repository: {0}", value);
                    OnPropertyChanged("ActiveRepository");
                }
            }
        }

        public string ModelHandle
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether <see cref="ConnectionFailure"/> operations should be suppressed.
        /// </summary>
        /// <value>
        /// <c>true</c> if <see cref="ConnectionFailure"/> operations should be suppressed; otherwise, <c>false</c>.
        /// </value>
        public bool SuppressConnectionFailureEvent
        {
            get;
            set;
        }
        #endregion 
        public bool IsSignedIn {
            get
            {
                // Signed in means there is an active repository whose token is not empty.
                if (ActiveRepository == null) { return false; }

                return !string.IsNullOrEmpty(this.ActiveRepository.BearerToken);
            }
        }

        public List<PublisherFeature> ManditoryFeatures { get; private set; }
        #endregion

        #region Events

        /// <summary>
        ///   Triggers an event when there is a connection failure.
        ///   This event will only trigger when the <see cref = "ActiveRepository" /> fails.
        /// </summary>
        public event EventHandler<ConnectionFailureEventArgs> ConnectionFailure;

        public event EventHandler<object> SignedOut;

        #endregion

        #region Init

        /// <summary>
        ///   Called to trigger the connection failure event.
        /// </summary>
        /// <param name = "repository">
        ///   A <see cref = "RepositoryModel" />.
        /// </param>
        public void OnConnectionFailure(RepositoryModel repository)
        {
            var handler = ConnectionFailure;
            // Only failures from the current repository reach handlers. Stale repositories and
            // suppressed periods are ignored.
            if (handler != null && repository == _activeRepository && !this.SuppressConnectionFailureEvent)
            {
                handler(this, new ConnectionFailureEventArgs(repository));
            }
        }

        /// <summary>
        /// Runs once under a lock. The lock is re-entrant, so setting ActiveRepository from inside,
        /// which calls Initialize again, does not deadlock. That works only because the flag is set
        /// first.
        /// </summary>
        public bool Initialize()
        {
            lock (_initialized.SyncRoot)
            {
                if (!_initialized.Value)
                {
                    try
                    {
                        Guard.NotNull(this.PublishRestfulService, "ProjectService");
                        Guard.NotNull(this.ConfigurationProvider, "ConfigurationProvider");
                        Guard.NotNull(this.ModelProcessor, "ModelProcessor");

                        // The flag is set before loading history so the re-entrant call from the
                        // ActiveRepository setter returns at once.
                        _initialized.Value = true;

                        #region ModelSelections
                        // Failures to load history are recorded as non-fatal. Initialization still
                        // counts as successful.
                        try
                        {
                            ModelCookies.AddRange(ConfigurationProvider.GetModelCookies());
                        }
                        catch (Exception exception)
                        {
                            Logger.Error(exception, "Cannot load model selection history.");
                            InitializationErrors.Add(new ApplicationException("Cannot load model selection history.", exception));
                        }
                        #endregion
                        #region LoginHistory
                        try
                        {
                            foreach (var server in ConfigurationProvider.GetServerConnections())
                            {
                                RecentlyUsedConnections.Add(server);
                                if (server.IsActive)
                                {
                                    // If several stored connections are active, the last one wins,
                                    // and each one starts its own project load.
                                    this.ActiveRepository = new RepositoryModel(this, server, _cancellation);
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            Logger.Error(exception, "Cannot load login history.");
                            InitializationErrors.Add(new ApplicationException("Cannot load login history.", exception));
                        }
                        #endregion
                       
                    }
                    catch (Exception exception)
                    {
                        InitializationErrors.Add(exception);
                        InitializationErrors.FatalException = exception;
                        // Only a failed guard resets the flag, so the next access tries again.
                        _initialized.Value = false;
                    }
                }

                return _initialized.Value;
            }
        }
        #endregion

        #region Connection

        public void SaveConnections()
        {
            Logger.Trace("Saving repository connections.");
            ConfigurationProvider.SaveServerConnections(RecentlyUsedConnections);
            Logger.Trace("Repository connections saved successfully.");
        }
        #endregion

        #region Auth

        public void SaveSettings()
        {
            try
            {
                this.SaveConnections();
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Could not save repository connections");
            }

            // Cookies are keyed by document, so without a handle there is nothing to save.
            if (!string.IsNullOrEmpty(ModelHandle))
            {
                try
                {
                    Logger.Trace("Saving model cookies.");
                    ConfigurationProvider.SaveModelCookies(ModelCookies);
                    Logger.Trace("Model cookies saved successfully.");
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, "Could not save model cookies");
                }
            }
        }

        public void SignIn(ConnectionInfo connection)
        {
            // Logout all the other (currently cached) connections.
            RecentlyUsedConnections.ForEach((c) => c.LogoutAndDemote());

            // Make sure it is last used.
            connection.LastUsed = true;

            // Add it. Note: This doesn't require a login (connection can still expire)
            RecentlyUsedConnections.Merge(connection);

            // Sign In to the system.
            var repository = new RepositoryModel(this, connection, _cancellation);
            // The repository shares this connection object, so later credential edits reach the
            // saved list too.
            this.ActiveRepository = repository;

            // Save these settings.
            this.SaveConnections();
        }

        /// <summary>
        /// Throws if no repository is active. Saved connections are written before the active token
        /// is cleared.
        /// </summary>
        public void SignOut()
        {
            // Log out of all of the repositories
            RecentlyUsedConnections.ForEach((c) => c.Logout());

            // Save these settings.
            this.SaveConnections();

            //Clear connection information from the active repository
            this.ActiveRepository.SetBearerCredentials(string.Empty, string.Empty);
            
            this.SignedOut(this, new EventArgs());
        }
        #endregion

        #region Connection List

        public ConnectionInfoList RecentlyUsedConnections { get; private set; }
        #endregion

        #region Model Cookies

        public ModelCookieList ModelCookies { get; private set; }

        #endregion

        #region Errors

        #region Initialization Errors

        /// <summary>
        ///   Gets a <see cref = "InitializationErrorList" /> containing the errors that
        ///   occurred upon initialization.
        /// </summary>
        public InitializationErrorList InitializationErrors { get; private set; }

       #endregion

        #endregion

        #region Services
        public IAuthenticatedPublishService PublishRestfulService { get; set; }

        #region Settings

        /// <summary>
        ///   Gets or sets the Configuration Provider for the Publisher.
        /// </summary>
        public IConfigurationProvider ConfigurationProvider { get; set; }
        #endregion

        #region Model Version

        /// <summary>
        /// Gets or sets the Model Provider service
        /// </summary>
        public Assemble.Publisher.Common.Service.IModelProcessor ModelProcessor { get; set; }
        #endregion

        #endregion

        /// <summary>
        /// Gets the name of the plugin
        /// </summary>
        public string PluginName { get; private set; }

        /// <summary>
        /// Gets the dispatcher of the thread.
        /// </summary>
        public Dispatcher Dispatcher { get; private set; }

        /// <summary>
        /// Gets the name of the model.
        /// </summary>
        public string ModelName { get; private set; }
    }
}
