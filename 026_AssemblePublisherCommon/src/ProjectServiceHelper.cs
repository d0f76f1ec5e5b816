/*
 * Wraps calls to the publish service for one repository and turns their outcomes into the
 * repository's connection status. CallService gives the service the repository's server and auth
 * cookies, connects, checks the version, and fetches and caches the publisher configuration on
 * first success. It then checks that every mandatory feature is supported, and only then runs the
 * caller's function. Failures are caught and reported as VersionMismatch, Unauthorized or
 * CannotConnect, and default(T) is returned instead of throwing. Service events for this
 * repository's server update the same status.
 */
using Assemble.Api.Publish;
using Assemble.Dto.Contracts;
using Assemble.Dto.Contracts.EventArgs;
using Assemble.Publisher.Common.Models;
using NLog;
using System;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using Assemble.Common.Extensions;

namespace Assemble.Publisher.Common
{
    internal sealed class ProjectServiceHelper : IDisposable
    {
        private const string BadVersionMessageFormat = "Please download a current version of the plugin at https://help.example/view/ASSEMBLEPRODUCTS/ENU/?guid=Addin_Link";

        private readonly RepositoryModel _repository;
        private volatile IAuthenticatedPublishService _projectService;

        public ProjectServiceHelper(RepositoryModel repository)
        {
            _repository = repository;
            _projectService = repository.RuntimeModel.PublishRestfulService;
            _projectService.CannotConnect += projectService_CannotConnect;
            _projectService.ServiceVersionMismatch += projectService_ServiceVersionMismatch;
            _projectService.Unauthenticated += projectService_Unauthenticated;
        }

        /// <summary>
        /// Once fetched, later calls skip the configuration and feature checks; setting it to null
        /// makes them run again.
        /// </summary>
        public PublisherConfiguration PublisherConfiguration { get; set; }
        /// <summary>
        /// When true, CannotConnect events are reported even if another handler already marked them
        /// handled.
        /// </summary>
        public bool IsTestingConnection { get; set; }

        private void projectService_Unauthenticated(object sender, ConnectionEventArgs e)
        {
            // Events whose URL is not this repository's server are ignored.
            if(e.URL == _repository.Server)
            {
                _repository.UpdateConnectionStatus(RepositoryConnectionStatus.Unauthorized);
            }
        }

        private void projectService_ServiceVersionMismatch(object sender, ConnectionEventArgs e)
        {
            if(e.URL == _repository.Server)
            {
                _repository.UpdateConnectionStatus(RepositoryConnectionStatus.VersionMismatch);
            }
        }

        private void projectService_CannotConnect(object sender, ConnectionEventArgs e)
        {
            if(e.Handled && !IsTestingConnection)
            {
                return;
            }

            if(e.URL == _repository.Server)
            {
                string errorMessage = string.Format("The service located at '{0}' could not be found.", e.URL);
                _repository.UpdateConnectionStatus(RepositoryConnectionStatus.CannotConnect, errorMessage);
            }
        }

        /// <summary>
        /// Sets only the URL: no auth cookies, connect or version check. Any exception is swallowed
        /// into default(T), and the connection status is never changed.
        /// </summary>
        public T CallServiceAnonymously<T>(Func<IPublishRestfulService, T> func)
        {
            try
            {
                ConnectionInfo connectionInfo = _repository.GetConnectionInfo();
                IAuthenticatedPublishService service = _repository.RuntimeModel.PublishRestfulService;
                service.URL = connectionInfo.Server;
                return func(service as IPublishRestfulService);
            }
            catch(Exception)
            {
                return default(T);
            }
        }

        public T CallService<T>(Func<IPublishRestfulService, T> func)
        {
            ConnectionInfo connectionInfo = _repository.GetConnectionInfo();
            IAuthenticatedPublishService service = _repository.RuntimeModel.PublishRestfulService;

            Logger.Debug(string.Concat("CallService(): Email='", connectionInfo.Email, "' Server='", connectionInfo.Server, "'"));
            
            // Cookies and URL are applied on each call because the service instance is read from
            // the runtime model rather than owned here.
            service.SetAuthCookies(connectionInfo.AuthCookies);
            service.URL = connectionInfo.Server;

            try
            {
                // If Connect returns false, no status is updated and default(T) is returned.
                if(service.Connect(true, "Insight"))
                {
                    // A stale add-in is stopped here, before the configuration is fetched or the
                    // caller's function runs.
                    var checkVersion = service.CheckVersion("5.1.1");
                    if(!checkVersion.IsCurrent)
                    {
                        throw new NotSupportedException(BadVersionMessageFormat);
                    }

                    if(PublisherConfiguration == null)
                    {
                        PublisherConfiguration = service.GetConfiguration();

                        if(PublisherConfiguration != null)
                        {
                            if(PublisherConfiguration.UserConfiguration != null)
                            {
                                _repository.SetNameOfUser(PublisherConfiguration.UserConfiguration.Name);
                            }

                            // Every feature the runtime model marks as mandatory must appear in
                            // the service's supported list, compared as integer codes.
                            foreach(PublisherFeature pf in _repository.RuntimeModel.ManditoryFeatures)
                            {
                                if(!PublisherConfiguration.SupportedFeatures.Contains((int)pf))
                                {
                                    Version assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
                                    // The service is asked again with the real assembly version to
                                    // learn its own version for the comparison and message.
                                    Version serviceVersion = new Version(service.CheckVersion(assemblyVersion.ToString()).AssemblyVersion);

                                    StringBuilder errorMessage = new StringBuilder();
                                    errorMessage.AppendFormat("Service does not support a required feature (code: {0}).", pf);

                                    if(serviceVersion < assemblyVersion)
                                    {
                                        errorMessage.Append("  Please update your service to use this feature.");
                                    }
                                    else
                                    {
                                        errorMessage.Append("  The feature has either been updated or is no longer supported.  Please update your add-in to continue.");
                                    }

                                    errorMessage.AppendFormat("\n\nService Version: {0}\nAdd-in Version: {1}", serviceVersion, assemblyVersion);
                                    // Clearing the cache makes the next call fetch the
                                    // configuration and repeat the feature check instead of
                                    // skipping it.
                                    PublisherConfiguration = null;
                                    throw new NotSupportedException(errorMessage.ToString());
                                }
                            }
                        }
                    }

                    T results = func(service as IPublishRestfulService);
                    _repository.UpdateConnectionStatus(RepositoryConnectionStatus.Connected);
                    return results;
                }
            }
            catch(NotSupportedException nse)
            {
                // Both the version check and the feature check throw NotSupportedException, so
                // both end here as VersionMismatch with their explanatory text.
                _repository.UpdateConnectionStatus(RepositoryConnectionStatus.VersionMismatch, nse.Message);
            }
            catch(Exception e)
            {
                // Authorization failures are recognized by message text alone; any other exception
                // counts as a connection failure and is logged in full.
                if(e.Message.IndexOf("Access is denied") > -1)
                {
                    _repository.UpdateConnectionStatus(RepositoryConnectionStatus.Unauthorized, e.Message);
                }
                else
                {
                    _repository.UpdateConnectionStatus(RepositoryConnectionStatus.CannotConnect, e.Message);
                    Logger.Log(LogLevel.Error, "An exception occured in ProjectServiceHelper.CallService().\n{0}", e.VerboseException());
                }
            }
            return default(T);
        }

        public void Dispose()
        {
        }

        private static Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
