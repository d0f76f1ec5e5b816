/*
 * Turns a web request into three claims about the client: its host address, browser name and
 * browser version. Both request overloads read the same fields and pass them through the browser
 * helpers, which correct the framework's reported browser for IE11 and Chrome Frame. The string
 * overload then builds the claims, so both overloads give the same result for the same input.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.Web;


namespace Assemble.Common.Security
{
    public static class ClientInfo
    {
        public static IEnumerable<Claim> CreateClientInfoClaims(HttpRequest request)
        {
            return CreateClientInfoClaims(request.UserHostAddress, GetBrowser(request.UserAgent, request.Browser.Browser), GetBrowserVersion(request.UserAgent, request.Browser.Browser, request.Browser.Version));
        }
        
        /// <summary>
        /// Same steps as the HttpRequest overload, for the wrapper type; a change to one should be
        /// mirrored in the other.
        /// </summary>
        public static IEnumerable<Claim> CreateClientInfoClaims(HttpRequestBase request)
        {
            return CreateClientInfoClaims(request.UserHostAddress, GetBrowser(request.UserAgent, request.Browser.Browser), GetBrowserVersion(request.UserAgent, request.Browser.Browser, request.Browser.Version));
        }
        
        /// <summary>
        /// Claims are added in a fixed order of address, name and version; a null value for any of
        /// them makes the Claim constructor throw.
        /// </summary>
        public static IEnumerable<Claim> CreateClientInfoClaims(string hostAddress, string browser, string browserVersion)
        {
            var claims = new List<Claim>();
            
            claims.Add(new Claim("http://ixvilin.com/AssembleClaimTypes/ClientInfo/Address", hostAddress));                
            claims.Add(new Claim("http://ixvilin.com/AssembleClaimTypes/ClientInfo/Name", browser));
            claims.Add(new Claim("http://ixvilin.com/AssembleClaimTypes/ClientInfo/Version", browserVersion));
           
            return claims;
        }
        
        static bool IsIe11(string userAgent, string browser)
        {
            // HttpCapabilitiesBase.Browser doesn't work for Win8.1/IE11.
            // Try to detect it ourselves (https://stackoverflow.com/questions/18968580/how-to-detect-ie11)
            
            return browser == "Mozilla" && userAgent != null && userAgent.Contains("rv:11.0");
        }

        /// <summary>
        /// The match position must be greater than zero, so a user agent that begins with
        /// "chromeframe" does not count, and a null agent is false.
        /// </summary>
        static bool IsChromeFrame(string userAgent, string browser)
        {
            // Chrome Frame reports as 'Chrome'.
            // Distinguish it by looking for 'chromeframe' in user agent.
            return browser == "Chrome" && userAgent != null && userAgent.IndexOf("chromeframe", System.StringComparison.Ordinal) > 0;
        }

        /// <summary>
        /// Chrome Frame is treated as Internet Explorer, so both it and IE11 get the browser name
        /// "IE".
        /// </summary>
        static bool IsInternetExplorer(string userAgent, string browser)
        {
            return IsChromeFrame(userAgent, browser) || IsIe11(userAgent, browser);
        }
        
        static string GetBrowser(string userAgent, string browser)
        {
            return IsInternetExplorer(userAgent, browser) ? "IE" : browser;
        }

        /// <summary>
        /// Example: with reported browser "Chrome", version "30.0" and "chromeframe" in the agent,
        /// the result is "Chrome Frame, 30.0"; with "Mozilla" and "rv:11.0", it is "11.0"; any
        /// other case keeps the reported version.
        /// </summary>
        static string GetBrowserVersion(string userAgent, string browser, string version)
        {
            if (IsChromeFrame(userAgent, browser))
                return string.Format("{0}, {1}", "Chrome Frame", version);
            if (IsIe11(userAgent, browser))
                return "11.0"; // 'Version' returns 7.0 because of browsermode, so we fix it...

            return version;
        }
    }
}
