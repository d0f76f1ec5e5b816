/*
 * Carries a bearer token, an email, an expiry time and an ASP.NET session id between a WCF client
 * and service as a SOAP message header. ToMessageHeader stamps a fresh expiry and serializes the
 * whole object as the header. FromMessageHeader and FromHeaders find that header by name and
 * namespace, and return null when it is absent. The session id can only be set by parsing a cookie
 * string through SetSessionId, and AddSessionIdToRequest copies it into an outgoing HTTP Cookie
 * header.
 */
using System;
using System.Linq;
using System.Net;
using System.ServiceModel.Channels;

namespace Assemble.Wcf.Contracts
{
    public class Credentials
    {
        public const string CredentialsHeader = "Credentials";
        public const string CredentialsNamespace = "http://vendor.example";
        /// <summary>
        /// Milliseconds, because ToMessageHeader passes it to AddMilliseconds, so 10000 gives a
        /// ten-second lifetime.
        /// </summary>
        public const int ExpiresTimeSpan = 10000;
        public const string AspNetSessionIdCookieName = "ASP.NET_SessionId";

        public string BearerToken { get; set; }

        public string Email { get; set; }

        public DateTime Expires { get; set; }

        public string AspNetSessionId { get; private set; }

        public MessageHeader ToMessageHeader()
        {
            // Expires is overwritten on every call, so a header built at 12:00:00.000 UTC expires
            // at 12:00:10.000 UTC.
            Expires = DateTime.UtcNow.AddMilliseconds(ExpiresTimeSpan);
            return MessageHeader.CreateHeader(CredentialsHeader, CredentialsNamespace, this);
        }

        public static Credentials FromMessageHeader(Message message)
        {
            var index = message.Headers.FindHeader(CredentialsHeader, CredentialsNamespace);
            // FindHeader returns -1 when the header is absent; no credentials are returned then.
            if (index < 0)
            {
                return null;
            }
            return message.Headers.GetHeader<Credentials>(index);
        }

        public static Credentials FromHeaders(MessageHeaders headers)
        {
            var index = headers.FindHeader(CredentialsHeader, CredentialsNamespace);
            if (index < 0)
            {
                return null;
            }
            return headers.GetHeader<Credentials>(index);
        }

        public void SetSessionId(string cookieString)
        {
            ParseCookieString(cookieString);
        }

        public void AddSessionIdToRequest(HttpRequestMessageProperty requestProperty)
        {
            if (string.IsNullOrWhiteSpace(AspNetSessionId))
            {
                return;
            }

            string sessionIdCookie = $"{AspNetSessionIdCookieName}={AspNetSessionId}";
            string currentCookieHeader = requestProperty.Headers[HttpRequestHeader.Cookie];
            // The session cookie is appended to any existing cookies: "a=1" becomes "a=1;
            // ASP.NET_SessionId=abc", and an empty header becomes just "ASP.NET_SessionId=abc".
            currentCookieHeader = string.IsNullOrEmpty(currentCookieHeader) ? sessionIdCookie : $"{currentCookieHeader}; {sessionIdCookie}";

            requestProperty.Headers[HttpRequestHeader.Cookie] = currentCookieHeader;
        }

        private void ParseCookieString(string cookieString)
        {
            if (string.IsNullOrEmpty(cookieString))
            {
                return;
            }

            // Each ';'-separated pair is split on '=', and only the name is trimmed. The first
            // pair whose name matches wins, so "x=1; ASP.NET_SessionId=abc" yields "abc".
            var foundSessionIdCookie = cookieString
                .Split(';')
                .Select(cookie => cookie.Split('='))
                .Where(cookieNameValues => cookieNameValues[0].Trim() == AspNetSessionIdCookieName)
                .FirstOrDefault();

            // When no matching cookie is found, any earlier session id is kept.
            if (foundSessionIdCookie != null)
            {
                AspNetSessionId = foundSessionIdCookie[1];
            }
        }
    }
}
