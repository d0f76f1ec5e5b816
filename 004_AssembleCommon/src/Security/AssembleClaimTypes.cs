/*
 * Claim type identifiers, grouped by subject into nested static classes such as account,
 * organization, user and OAuth session. Most values are URI-style strings: one shared prefix, then
 * a group segment, then a claim name. AddInHostInfoHeaders and the ShortVersion classes hold short
 * plain names instead, and AppRoles builds its names at run time. The fields are const, so their
 * values are compiled into every assembly that references them. A changed value reaches such an
 * assembly only after it is rebuilt.
 */
namespace Assemble.Common.Security
{
    public static class AssembleClaimTypes
    {

        public static class AppRoles
        {
            /// <summary>
            /// Appends the role name unchanged to a fixed prefix ending in "Has". "Editor" gives a
            /// name ending in "HasEditor", and "editor" gives a different one ending in
            /// "Haseditor". A null role name gives the bare prefix.
            /// </summary>
            public static string GenerateClaimName(string appRoleName)
            {
                return  "http://ixvilin.com/AssembleClaimTypes/AppRoles/Has" + appRoleName;
            }
        }

        /// <summary>
        /// A group name and its URI segment can differ, as with HasExternalIdp here, so match
        /// claims on the whole constant rather than on a path prefix.
        /// </summary>
        public static class Account
        {
            public const string Id = "http://ixvilin.com/AssembleClaimTypes/Account/Id";
            public const string IsCloudAdministrator = "http://ixvilin.com/AssembleClaimTypes/Account/CloudAdmin";
            public const string HasMultipleOrganizations = "http://ixvilin.com/AssembleClaimTypes/Account/MultipleOrganizations";
            public const string HasExternalIdp = "http://ixvilin.com/AssembleClaimTypes/User/ExternalIdp";
            public const string HubRole = "http://ixvilin.com/AssembleClaimTypes/Account/HubRole";
        }

        public static class AddInHostInfo
        {
            public const string Name = "http://ixvilin.com/AssembleClaimTypes/AddInHostInfo/Name";
            public const string Flavor = "http://ixvilin.com/AssembleClaimTypes/AddInHostInfo/Flavor";
            public const string Version = "http://ixvilin.com/AssembleClaimTypes/AddInHostInfo/Version";
            public const string AddinVersion = "http://ixvilin.com/AssembleClaimTypes/AddinVersion";
        }

        /// <summary>
        /// Plain header names, one for each AddInHostInfo claim type and under the same member
        /// name.
        /// </summary>
        public static class AddInHostInfoHeaders
        {
            public const string Name = "AddInHostInfoName";
            public const string Flavor = "AddInHostInfoFlavor";
            public const string Version = "AddInHostInfoVersion";
            public const string AddinVersion = "AddInVersion";
        }

        public static class AppClient
        {
            public const string TenantRequired = "http://ixvilin.com/AssembleClaimTypes/AppClient/TenantRequired";
            public const string IsCloudPublishClient = "http://ixvilin.com/AssembleClaimTypes/AppClient/IsCloudPublishClient";
        }

        /// <summary>
        /// This BearToken value differs from Oauth.BearToken, so the two constants name separate
        /// claims despite sharing a member name.
        /// </summary>
        public static class ClaimSession
        {
            public const string BearToken = "http://ixvilin.com/AssembleClaimTypes/ClaimSession/BearerToken";
        }

        /// <summary>
        /// Claim types for the Address, Name and Version of Articles.ClientInfo; its Type has no
        /// counterpart here. Within AssembleClaimTypes, the simple name ClientInfo refers to this
        /// nested class.
        /// </summary>
        public static class ClientInfo
        {
            public const string Address = "http://ixvilin.com/AssembleClaimTypes/ClientInfo/Address";
            public const string Name = "http://ixvilin.com/AssembleClaimTypes/ClientInfo/Name";
            public const string Version = "http://ixvilin.com/AssembleClaimTypes/ClientInfo/Version";
        }

        public static class Oauth
        {
            public const string BearToken = "http://ixvilin.com/AssembleClaimTypes/OAuth/BearerToken";
            public const string AccessToken = "http://ixvilin.com/AssembleClaimTypes/OAuth/AccessToken";
            public const string RefreshToken = "http://ixvilin.com/AssembleClaimTypes/OAuth/RefreshToken";
            public const string PublicComputer = "http://ixvilin.com/AssembleClaimTypes/OAuth/PublicComputer";
            public const string AppName = "http://ixvilin.com/AssembleClaimTypes/OAuth/AppName";
            public const string SessionId = "http://ixvilin.com/AssembleClaimTypes/NonAssemble/SessionId";
        }

        public static class NonAssemble
        {
            public const string InternalBearerToken = "http://ixvilin.com/AssembleClaimTypes/NonAssemble/InternalBearerToken";
            public const string ExternalSessionId = "http://ixvilin.com/AssembleClaimTypes/NonAssemble/ExternalSessionId";
        }

        public static class Organization
        {
            public const string Id = "http://ixvilin.com/AssembleClaimTypes/Organization/Id";
            public const string Name = "http://ixvilin.com/AssembleClaimTypes/Organization/Name";
            /// <summary>
            /// Marked obsolete, so any reference to it raises a build warning, while the constant
            /// keeps its own distinct value.
            /// </summary>
            [System.Obsolete("Use RelyingParty.ClientId instead")]
            public const string ClientId = "http://ixvilin.com/AssembleClaimTypes/Organization/ClientId";
            public const string Database = "http://ixvilin.com/AssembleClaimTypes/Organization/Database";
            public const string Domain = "http://ixvilin.com/AssembleClaimTypes/Organization/Domain";

            /// <summary>
            /// Brief plain-string names kept beside the enclosing class's URI forms;
            /// SharedView.ShortVersion follows the same pattern.
            /// </summary>
            public static class ShortVersion
            {
                public const string AppClientId = "clientId";
            }
        }

        public static class Profile
        {
            public const string Id = "http://ixvilin.com/AssembleClaimTypes/Profile/Id";
        }

        public static class RelyingParty
        {
            public const string NonAssemble = "http://ixvilin.com/AssembleClaimTypes/RelyingParty/NonAssemble";
            public const string ClientId = "http://ixvilin.com/AssembleClaimTypes/RelyingParty/ClientId";
        }

        public static class SharedView
        {
            public const string ShareToken = "http://ixvilin.com/AssembleClaimTypes/SharedView/ShareToken";

            public static class ShortVersion
            {
                public const string ShareToken = "viewToken";
            }
        }

        public static class User
        {
            public const string Id = "http://ixvilin.com/AssembleClaimTypes/User/Id";
            public const string IsAdministrator = "http://ixvilin.com/AssembleClaimTypes/User/IsAdministrator";
            public const string IsUser = "http://ixvilin.com/AssembleClaimTypes/User/IsUser";
            public const string IsEnabled = "http://ixvilin.com/AssembleClaimTypes/User/IsEnabled";
            public const string TimezoneOffset = "http://ixvilin.com/AssembleClaimTypes/User/TimezoneOffset";
        }
    }
}
