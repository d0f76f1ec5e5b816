/*
 * Keeps the saved connection list and the session with the selected connection. Connections load
 * from the configuration provider at construction. Selecting one copies its server, token and
 * email into SiteUrl, BearerToken and EmailAddress and marks the model disconnected. Connect
 * points the PublishRestfulService at the server, checks the version and connects, then stores
 * cookies, user name, web app URL and configuration, and saves the list unless batch publishing.
 * Logout clears credentials on every entry, signs out through the UI helper or an API call, saves
 * the list and clears the selection.
 */
using Assemble.Dto.Contracts;
using Assemble.Api.Publish;
using Assemble.Publisher.Common.Interfaces;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Assemble.Publisher.Common.Models
{
    public class ConnectionModel
    {
        private IPublishRestfulService _publishRestfulService;
        private bool _batchPublish;
        private readonly AssemblePublishingClient _assembleClient;
        private readonly IConfigurationProvider _configurationProvider;
        /// <summary>
        /// In-memory list that RemoveConnection, Connect and Logout change and then save through
        /// the configuration provider.
        /// </summary>
        private readonly List<ConnectionInfo> _connections;

        private ConnectionInfo _selectedConnection;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public ConnectionModel(AssemblePublishingClient assembleClient, IConfigurationProvider configurationProvider, bool batchPublish)
        {
            _assembleClient = assembleClient;
            _batchPublish = batchPublish;
            _publishRestfulService = assembleClient.PublishRestfulService;
            _configurationProvider = configurationProvider;
            _connections = configurationProvider.GetServerConnections().ToList();
        }

        public IPublishRestfulService PublishRestfulService
        {
            get => _publishRestfulService; set
            {
                _publishRestfulService = value;
            }
        }

        /// <summary>
        /// Determines API URI for server with the given siteName
        /// </summary>
        /// <param name="siteName">The name of the site on the server</param>
        /// <returns>a Uri that can be used to publish data to a server with the given name.</returns>
        public Uri GetApiUrl(string siteName)
        {
            // Both branches build the Uri from PublishRestfulService.URL. The result is null only
            // when the site is not located and URL is null or empty.
            Uri apiUri = PublishRestfulService.LocatePublishService(siteName) ? new Uri(PublishRestfulService.URL) : null;
            if (apiUri == null && !string.IsNullOrEmpty(PublishRestfulService.URL))
            {
                apiUri = new Uri(PublishRestfulService.URL);
            }
            return apiUri;
        }

        public IEnumerable<ConnectionInfo> Connections
        {
            get { return _connections; }
        }

        public ConnectionInfo SelectedConnection
        {
            get { return _selectedConnection; }
            // IsConnected is reset even when the same connection is assigned again, so the next
            // Connect goes back to the server. Assigning null leaves SiteUrl, BearerToken and
            // EmailAddress as they were.
            set
            {
                _selectedConnection = value;
                IsConnected = false;
                if (_selectedConnection != null)
                {
                    SiteUrl = _selectedConnection.Server;
                    BearerToken = _selectedConnection.BearerToken;
                    EmailAddress = SelectedConnection.Email;
                }
            }
        }

        public string LoginUrl { get; set; }
        public ILogout LogoutHelper { get; set; }

        public void UpdateLoginUrl()
        {
            LoginUrl = _publishRestfulService.GetIceLogonUrl();
            // LoginUrl is null whenever the service reports its URL as invalid.
            if (!_publishRestfulService.ValidateUrl())
            {
                LoginUrl = null;
            }
            if (SelectedConnection != null)
            {
                SiteUrl = SelectedConnection.Server;
                BearerToken = SelectedConnection.BearerToken;
                EmailAddress = SelectedConnection.Email;
            }
        }

        public string BearerToken { get; set; }

        public string EmailAddress { get; set; }
        public string SiteUrl { get; set; }

        public PublisherConfiguration PublisherConfiguration { get; set; }

        public bool RemoveConnection(Guid id)
        {
            ConnectionInfo connection = _connections.FirstOrDefault(c => c.Guid == id);
            if (connection != null)
            {
                // Removes every entry with that Guid and saves. When none match, the method
                // returns false and nothing is saved.
                _connections.RemoveAll(c => c.Guid == id);
                SaveConnections(_connections);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns Failure when nothing is selected, and Success with no network call when already
        /// connected. Returns IncorrectVersion when the server needs an update, leaving IsConnected
        /// false. Any exception clears the selected entry's token and yields Failure.
        /// </summary>
        public ConnectResult Connect()
        {
            if (SelectedConnection == null)
            {
                return ConnectResult.Failure;
            }
            if (IsConnected)
            {
                return ConnectResult.Success;
            }

            try
            {
                // Round-tripping through Uri normalises the server text; a bare host address gains
                // a trailing slash.
                _publishRestfulService.URL = new Uri(SelectedConnection.Server).ToString();
                _publishRestfulService.SetAuthCookies(SelectedConnection.AuthCookies);
                if (_publishRestfulService.UpdateRequired())
                {
                    return ConnectResult.IncorrectVersion;
                }
                bool success = _publishRestfulService.Connect();
                if (success)
                {
                    var authCookies = _publishRestfulService.GetAuthCookies();
                    SelectedConnection.AuthCookies = authCookies;
                    // Equals compares by value, not reference, so any entry equal to the selection
                    // keeps its flag and every other entry is demoted.
                    foreach (var connection in _connections)
                    {
                        if (!connection.Equals(SelectedConnection))
                        {
                            connection.LastUsed = false;
                        }
                    }
                    WebAppUrl = _publishRestfulService.GetWebApplicationUrl();
                    PublisherConfiguration = _publishRestfulService.GetConfiguration();
                    // A null configuration or UserConfiguration throws here and ends in the catch
                    // below, so the connect counts as failed.
                    SelectedConnection.NameOfUser = PublisherConfiguration.UserConfiguration.Name;
                    SelectedConnection.LastUsed = true;
                    // In batch mode the connection is used but never added to the list or saved.
                    if (!_batchPublish)
                    {
                        if (!_connections.Contains(SelectedConnection))
                        {
                            // A connection that is new to the list goes first; Contains uses the
                            // value Equals.
                            _connections.Insert(0, SelectedConnection);
                        }
                        SaveConnections(_connections);
                    }
                }
                IsConnected = success;
            }
            catch (Exception)
            {
                SelectedConnection.BearerToken = "";
                IsConnected = false;
            }

            if (!IsConnected)
            {
                return ConnectResult.Failure;
            }
            return ConnectResult.Success;
        }

        private void SaveConnections(IEnumerable<ConnectionInfo> connections)
        {
            // Keeps the first entry for each Guid, then orders last-used entries first and the
            // rest by display name. Entries for beta (last used), gamma and alpha are saved as
            // beta, alpha, gamma.
            var updatedConnections = connections
                .GroupBy(c => c.Guid)
                .ToDictionary(g => g.Key, g => g.First())
                .Values
                .OrderByDescending(c => c.LastUsed)
                .ThenBy(c => c.PrettyServer);
            var connectionList = updatedConnections.ToList();
            _configurationProvider.SaveServerConnections(connectionList);
        }

        public string WebAppUrl { get; private set; }
        public bool IsConnected { get; set; }

        public void Logout(bool fromUI)
        {
            // ConnectionInfo.Logout keeps LastUsed, so the saved order still puts the last-used
            // server first.
            foreach (var connection in _connections)
            {
                connection.Logout();
            }

            // Read before signing out, while the service still points at the server.
            string webAppUrl = _publishRestfulService.GetWebApplicationUrl();
            if (fromUI)
            {
                LogoutHelper?.Logout(webAppUrl);
            }
            else
            {
                // Logout using api URL
                var logoutPath = "/Accounts/Logout";
                // Blocks until the sign-out request completes; the response is discarded.
                _ = _assembleClient.Assemble.GetAsync(logoutPath).Result;

                // Give cookies time to clear before the next login.
                Thread.Sleep(1000);
            }

            // Saves the cleared credentials before the selection is dropped.
            SaveConnections(_connections);
            SelectedConnection = null;
            IsConnected = false;
        }
    }
}
