/*
 * Turns an incoming HTTP request into three claims describing the client: its address, a browser
 * name and a browser version. Both request overloads read the same request fields and pass them to
 * the string overload. Before that, private helpers replace the platform-detected browser name and
 * version when the user agent matches either of two patterns.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Web;

namespace Assemble.Common.Security
{
    public static class ClientInfo
    {
        public static IEnumerable<Claim> CreateClientInfoClaims(HttpRequest request)
        {
            return CreateClientInfoClaims(
                request.UserHostAddress,
                GetBrowser(request.UserAgent, request.Browser.Browser),
                GetBrowserVersion(request.UserAgent, request.Browser.Browser, request.Browser.Version)
                );
        }

        public static IEnumerable<Claim> CreateClientInfoClaims(HttpRequestBase request)
        {
            return CreateClientInfoClaims(
                request.UserHostAddress,
                GetBrowser(request.UserAgent, request.Browser.Browser),
                GetBrowserVersion(request.UserAgent, request.Browser.Browser, request.Browser.Version)
                );
        }

        /// <summary>
        /// The three claim types share one namespace prefix and end in Address, Name and Version. A
        /// null argument makes the Claim constructor throw.
        /// </summary>
        public static IEnumerable<Claim> CreateClientInfoClaims(string hostAddress, string browser, string browserVersion)
        {
            const string claimNamespace = "http://identity.example/ClaimTypes/ClientInfo/";

            return new List<Claim>
            {
                new Claim($"{claimNamespace}Address", hostAddress),
                new Claim($"{claimNamespace}Name", browser),
                new Claim($"{claimNamespace}Version", browserVersion)
            };
        }

        private static bool IsIe11(string userAgent, string browser)
        {
            // A browser reported as "Mozilla" whose user agent contains "rv:11.0" is treated as IE
            // 11.
            return browser == "Mozilla" && userAgent != null && userAgent.Contains("rv:11.0");
        }

        private static bool IsChromeFrame(string userAgent, string browser)
        {
            // The check is case-sensitive and requires "chromeframe" after position 0, so a user
            // agent that begins with it does not match.
            return browser == "Chrome" && userAgent != null && userAgent.IndexOf("chromeframe", StringComparison.Ordinal) > 0;
        }

        private static bool IsInternetExplorer(string userAgent, string browser)
        {
            return IsChromeFrame(userAgent, browser) || IsIe11(userAgent, browser);
        }

        private static string GetBrowser(string userAgent, string browser)
        {
            if (IsInternetExplorer(userAgent, browser))
                return "IE";

            return browser;
        }

        private static string GetBrowserVersion(string userAgent, string browser, string version)
        {
            // Chrome Frame keeps the detected version with a prefix, for example "Chrome Frame,
            // 30.0". This test and the IE 11 test can never both hold, because they require
            // different browser names.
            if (IsChromeFrame(userAgent, browser))
                return "Chrome Frame, " + version;

            if (IsIe11(userAgent, browser))
                return "11.0";

            return version;
        }
    }
}
