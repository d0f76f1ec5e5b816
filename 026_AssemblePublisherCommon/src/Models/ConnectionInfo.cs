/*
 * Stores saved server connections. ConnectionInfo holds one server's address, token, user details,
 * auth cookies and last-used flag, and ConnectionInfoList keeps the entries sorted by a short
 * display name. Merge updates an entry whose display name matches case-insensitively, or else adds
 * the item and clears LastUsed on the others when the new item is last used. Equality and hash
 * codes use the active state, LastUsed, token, email and Guid, but not the server.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Assemble.Publisher.Common.Models
{
    public class ConnectionInfoList : ObservableCollection<ConnectionInfo>
    {
        public ConnectionInfoList(IEnumerable<ConnectionInfo> connections = null)
        {
            if (connections != null)
            {
                // Entries with a blank email are dropped when the list is built.
                this.AddRange(connections.Where(c => !string.IsNullOrWhiteSpace(c.Email)));
            }
        }

        public void Merge(ConnectionInfo item)
        {
            // Matching is on the display name, not the full URL: a host whose first label is
            // api-alpha and one whose first label is alpha both show as alpha and merge into one
            // entry.
            ConnectionInfo existingItem = this.FirstOrDefault(c => c.PrettyServer.EqualsCI(item.PrettyServer));
            if (existingItem != null)
            {
                // The existing entry keeps its own Guid and AuthCookies; only these five values
                // are copied from item.
                existingItem.BearerToken = item.BearerToken;
                existingItem.LastUsed = item.LastUsed;
                existingItem.NameOfUser = item.NameOfUser;
                existingItem.Server = item.Server;
                existingItem.Email = item.Email;
            }
            else
            {
                // Read before the other entries are cleared and written back after Add, so the new
                // item ends with the flag it came in with.
                bool lastUsed = item.LastUsed;
                if (lastUsed)
                {
                    this.ForEach(c => c.LastUsed = false);
                }
                Add(item);
                item.LastUsed = lastUsed;
            }
        }

        /// <summary>
        /// Every insert, Add included, re-sorts by PrettyServer, so the index passed in does not
        /// decide where the item ends up.
        /// </summary>
        protected override void InsertItem(int index, ConnectionInfo item)
        {
            base.InsertItem(index, item);
            this.Sort(c => c.PrettyServer);
        }
    }

    [Serializable]
    public class ConnectionInfo : IEquatable<ConnectionInfo>
    {
        private Guid _guid;
        private string _server;
        private string _bearerToken;
        private string _nameOfUser;
        private bool _lastUsed;
        private string _email;
        private Dictionary<string, string> _authCookies;

        public ConnectionInfo()
        {
            _guid = Guid.NewGuid();
            _server = string.Empty;
            _bearerToken = string.Empty;
            _email = string.Empty;
            _lastUsed = false;
            _authCookies = new Dictionary<string, string>();
        }

        /// <summary>
        /// Copies each field, but AuthCookies is the same dictionary object as in copy, so entries
        /// added through either instance show in both.
        /// </summary>
        public ConnectionInfo(ConnectionInfo copy)
        {
            _guid = copy._guid;
            _server = copy._server;
            _bearerToken = copy._bearerToken;
            _nameOfUser = copy._nameOfUser;
            _lastUsed = copy._lastUsed;
            _email = copy._email;
            _authCookies = copy._authCookies;
        }

        /// <summary>
        /// Keeps Guid, Server and LastUsed, so a logged-out entry stays in the list with its place
        /// in the order.
        /// </summary>
        public void Logout()
        {
            Email = string.Empty;
            BearerToken = string.Empty;
            NameOfUser = string.Empty;
            AuthCookies = new Dictionary<string, string>();
        }

        public void LogoutAndDemote()
        {
            Logout();
            LastUsed = false;
        }

        public Guid Guid
        {
            get { return _guid; }
            set { _guid = value; }
        }

        public string Server
        {
            get { return _server; }
            set { _server = value ?? string.Empty; }
        }
        public string PrettyServer
        {
            get { return GetPrettyServerName(Server); }
        }

        public string BearerToken
        {
            get { return _bearerToken; }
            set { _bearerToken = value ?? string.Empty; }
        }

        /// <summary>
        /// Unlike the other string setters, null is stored as is, so Email can be null.
        /// </summary>
        public string Email
        {
            get { return _email; }
            set { _email = value; }
        }

        public Dictionary<string, string> AuthCookies
        {
            get { return _authCookies; }
            set { _authCookies = value ?? new Dictionary<string, string>(); }
        }

        public string NameOfUser
        {
            get { return _nameOfUser; }
            set { _nameOfUser = value ?? string.Empty; }
        }

        public bool LastUsed
        {
            get { return _lastUsed; }
            set { _lastUsed = value; }
        }

        /// <summary>
        /// True only for the last-used entry that still holds a non-blank token.
        /// </summary>
        public bool IsActive
        {
            get { return LastUsed && !string.IsNullOrWhiteSpace(BearerToken); }
        }

        /// <summary>
        /// When the port number appears in the text, host:port is returned; an address naming port
        /// 8080 gives host:8080. Otherwise the first DNS label is returned with a leading api-
        /// removed, so api-alpha.one.net gives alpha. A default port is not written in the text, so
        /// an https address without a port takes the label path. Null, empty, relative or
        /// unparsable values come back unchanged.
        /// </summary>
        internal static string GetPrettyServerName(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                Uri uri;
                if (Uri.TryCreate(value, UriKind.RelativeOrAbsolute, out uri) && uri.IsAbsoluteUri)
                {
                    if (value.Contains(":" + uri.Port))
                    {
                        return string.Format("{0}:{1}", uri.DnsSafeHost, uri.Port);
                    }
                    string[] parts = uri.DnsSafeHost.Split('.');
                    if (parts.Length > 0)
                    {
                        string result = parts[0];
                        if (result.StartsWithCI("api-"))
                        {
                            result = result.Substring(4);
                        }
                        return result;
                    }
                }
            }
            return value;
        }

        public override bool Equals(object obj)
        {
            var info = obj as ConnectionInfo;
            if (info != null) return Equals(info);
            // Objects that are not ConnectionInfo fall back to reference equality.
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Built from the same fields as Equals. They are mutable, so an instance's hash
            // changes when, for example, LastUsed flips.
            return string.Join("|", IsActive, LastUsed, BearerToken, Email, Guid).GetHashCode();
        }

        /// <summary>
        /// Server, NameOfUser and AuthCookies are not compared, so two entries for different
        /// servers with equal token, email, flags and Guid count as equal.
        /// </summary>
        public bool Equals(ConnectionInfo other)
        {
            if (other == null) return false;
            return IsActive == other.IsActive
                && LastUsed == other.LastUsed
                && BearerToken == other.BearerToken
                && Email == other.Email
                && Guid == other.Guid;
        }
    }
}
