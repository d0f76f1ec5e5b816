/*
 * Finds a working publish service address for a site name. It builds an ordered list of candidate
 * URLs and probes each with IPublishService.IsValidUrl until one answers true. Candidates include
 * a local debug endpoint and the given address, with an https form tried before an http one. Hosts
 * without a domain, or on the known domains, also get "api-" prefixed candidates. Failures are
 * logged and the next candidate is tried. Null is returned when none succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Assemble.Api.Auth.SimpleBrowser;
using Assemble.Wcf.Contracts;
using NLog;

namespace Assemble.Api.Publish
{
    /// <summary>
    /// Not extensively tested functionality meant to find the url for active fenleno in an environment.
    /// Given a client application website url, this logic will find an Fenleno endpoint.
    /// </summary>
    internal class PublisherServiceLocator
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Domain suffixes appended to bare host names, tried in the listed order.
        /// </summary>
        private static readonly string[] AsmDomains =
        {
            ".fenmero.com", ".stg.fensafen.com", ".fensafen.com"
        };
        private readonly IPublishService _publishService;

        public PublisherServiceLocator(IPublishService publishService)
        {
            _publishService = publishService;
        }

        public Uri GetApiUrl(string siteName)
        {
            foreach (var url in BuildCandidateUrls(siteName))
            {
                try
                {
                    Logger.Debug("Attempting connection to '{0}'", url);
                    if (_publishService.IsValidUrl(url))
                    {
                        Logger.Info("Using '{0}'", url);
                        return url;
                    }
                }
                catch (EndpointNotFoundException ex)
                {
                    // Logs the inner exception's message when there is one, since it usually names
                    // the real connection failure.
                    var exception = ex.InnerException ?? ex;
                    Logger.Debug("Endpoint not found at '{0}': {1}", url, exception.Message);
                }
                catch (ProtocolException ex)
                {
                    // A redirect to an HTML page surfaces as a ProtocolException about a
                    // content-type mismatch. Matching both strings separates that redirect from
                    // other protocol errors, and both cases are only logged.
                    const string redirection1 = "The content type text/html; charset=UTF-8 of the response message does not match the content type of the binding (application/soap+msbin1).";
                    const string redirection2 = "<link rel=\"canonical\" href=\"http://ixvilin.com/\" />";
                    if (ex.Message.StartsWith(redirection1) && ex.Message.Contains(redirection2))
                    {
                        Logger.Debug("Endpoint not found at '{0}': Redirected to http://ixvilin.com/", url);
                    }
                    else
                    {
                        Logger.Debug("Protocol error at '{0}': {1}", url, ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure is logged, and the loop moves on to the next candidate.
                    Logger.Warn("Unable to connect to '{0}'", url, ex);
                }
            }
            Logger.Warn("Unable to locate Fenleno for '{0}'", siteName);
            // Reached only when every candidate failed or answered false.
            return null;
        }

        private static IEnumerable<Uri> BuildCandidateUrls(string address)
        {
            var urls = new List<Uri>();
            var clientUrl = address;
            if (!clientUrl.StartsWithCI("http://") && !clientUrl.StartsWithCI("https://"))
            {
                clientUrl = "https://" + clientUrl;
            }
            var uri = new UriBuilder(clientUrl);
            
            // A local client on port 3000 puts a local service address first in the list.
            if (Equals(uri.Host.ToLower(), "localhost") && uri.Port == 3000)
            {
                //We're debugging assemble locally probably
                urls.Add(new Uri("http://localhost:8735/"));
            }
            if (!address.Contains($":{uri.Port}")) //no port set (or explicitly 80 or 443), so don't override default
            {
                uri.Port = -1;
            }
            if (uri.Scheme == string.Empty)
            {
                uri.Scheme = "http";
            }
            // Candidates from the address as given are tried before any domain-suffixed ones.
            var url = uri.ToString();
            urls.AddRange(GetApiUrls(url));
            
            //Host has no domain part
            if (!uri.Host.Contains("."))
            {
                // For host "myteam", each suffix gives host "api-myteam" plus that suffix. With no
                // scheme, UriBuilder assumes http, so GetApiUrls yields the https form first and
                // then the http form for each suffix. A host already starting with "api-" only
                // gets the suffix appended.
                urls.AddRange(from domain in AsmDomains
                              let host = uri.Host.StartsWithCI("api-")
                                  ? uri.Host + domain
                                  : $"api-{uri.Host}{domain}"
                              from apiUrl in GetApiUrls(host)
                              select apiUrl);
            } else if (AsmDomains.Any(a => uri.Host.ContainsCI(a)) && !uri.Host.StartsWithCI("api-"))
            {
                //URL might actually be asmAPI url
                var host = $"api-{uri.Host}";
                // A host on a known domain without the prefix also gets an "api-" prefixed
                // candidate, tried last.
                urls.AddRange(GetApiUrls(host));
            }

            return urls;
        }

        /// <summary>
        /// Returns one or two URLs. An http address yields its https form first and then the
        /// original. Any other scheme yields only the original.
        /// </summary>
        private static IEnumerable<Uri> GetApiUrls(string address)
        {
            var builder = new UriBuilder(address);
            if (!address.Contains($":{builder.Port}")) //no port set (or explicitly 80 or 443), so don't override default
            {
                builder.Port = -1;
            }

            // The original is captured before the scheme changes, so it stays http.
            var originalUrl = builder.Uri;
            if (builder.Scheme.EqualsCI(Uri.UriSchemeHttp))
            {
                builder.Scheme = Uri.UriSchemeHttps;
                // The port is reset so the https form uses the default port, even when the http
                // address named an explicit port such as 8080.
                builder.Port = -1;
                yield return builder.Uri;
            }
            yield return originalUrl;

        }
    }
}
