/*
 * Finds a working publish service endpoint for a site name by probing candidate URLs in order.
 * BuildCandidateUrls normalizes the input and expands it into an ordered list, and GetApiUrls puts
 * an https variant ahead of each http address. GetApiUrl points the shared IPublishService at each
 * candidate and returns the first one that IsValidUrl accepts. Failures are logged and the next
 * candidate is tried; null means no candidate was accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Assemble.Common;
using JetBrains.Annotations;
using NLog;

namespace Assemble.Api.Publish;

internal class PublisherWcfServiceLocator
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Domain suffixes in probing order, used to expand short host names and to recognise known
    /// hosts.
    /// </summary>
    private static readonly string[] AsmDomains = [".trial.example", ".stg.corp.example", ".corp.example"];
    private readonly IPublishService _publishService;

    public PublisherWcfServiceLocator([NotNull] IPublishService publishService)
    {
        _publishService = publishService;
    }

    public Uri GetApiUrl(string siteName)
    {
        var candidateUrls = BuildCandidateUrls(siteName);
        foreach (var siteListCandidate in candidateUrls)
        {
            try
            {
                Logger.Debug("Attempting connection to '{0}'", siteListCandidate);
                // Points the shared service at this candidate before validating it.
                _publishService.URL = new Uri(siteListCandidate.ToString()).ToString();
                if (_publishService.IsValidUrl(siteListCandidate))
                {
                    Logger.Info("Using '{0}'", siteListCandidate);
                    return siteListCandidate;
                }
            }
            catch (EndpointNotFoundException ex)
            {
                // Logs the inner exception's message when present, otherwise the endpoint
                // exception's own.
                var exception = ex.InnerException ?? ex;
                Logger.Debug("Endpoint not found at '{0}': {1}", siteListCandidate, exception.Message);
            }
            catch (ProtocolException ex)
            {
                // An HTML response carrying this canonical link is logged as a redirect instead of
                // a generic protocol error; either way the search continues.
                if (ex.Message.StartsWith("The content type text/html; charset=UTF-8 of the response message does not match the content type of the binding (application/soap+msbin1).") 
                    && ex.Message.Contains("<link rel=\"canonical\" href=\"http://vendor.example/\" />"))
                {
                    Logger.Debug(@"Endpoint not found at '{0}': Redirected to http://vendor.example/", siteListCandidate);
                }
                else
                {
                    Logger.Debug("Protocol error at '{0}': {1}", siteListCandidate, ex.Message);
                }
            }
            catch (Exception ex)
            {
                // Any other failure is only logged, so one bad candidate never ends the search.
                Logger.Warn("Unable to connect to '{0}'", siteListCandidate, ex);
            }
        }

        Logger.Warn("Unable to locate Fenleno for '{0}'", siteName);
        return null;
    }

    private static IEnumerable<Uri> BuildCandidateUrls(string address)
    {
        var output = new List<Uri>();

        var workingSiteName = address;
        if (!workingSiteName.StartsWithCI("http://") && !workingSiteName.StartsWithCI("https://"))
        {
            workingSiteName = $"https://{workingSiteName}";
        }

        var builder = new UriBuilder(workingSiteName);
        if (builder.Host.Equals("localhost", StringComparison.InvariantCultureIgnoreCase) && builder.Port == 3000)
        {
            output.Add(new Uri("http://localhost:8735/"));
        }

        // The port is kept only if the input text names it explicitly; otherwise -1 removes it
        // from the built URL.
        if (!address.Contains($":{builder.Port}"))
        {
            builder.Port = -1;
        }
        
        if (builder.Scheme == string.Empty)
        {
            builder.Scheme = "http";
        }

        var standardizedUrl = builder.ToString();

        output.AddRange(GetApiUrls(standardizedUrl));

        // A dotless host is expanded against each domain, adding "api-" unless present; for
        // example, "site" yields api-site.trial.example, then api-site.stg.corp.example, then
        // api-site.corp.example, each as https then http.
        if (!builder.Host.Contains('.'))
        {
            foreach (var asmDomain in AsmDomains)
            {
                string host;
                if (!builder.Host.StartsWithCI("api-"))
                {
                    host = $"api-{builder.Host}";

                    output.AddRange(GetApiUrls($"{host}{asmDomain}"));
                }
                else
                {
                    host = builder.Host;

                    output.AddRange(GetApiUrls($"{host}{asmDomain}"));
                }
            }
        }
        else if (AsmDomains.Any(a => builder.Host.ContainsCI(a)) && !builder.Host.StartsWithCI("api-"))
        {
            // A dotted host in a known domain without the prefix gets a prefixed candidate after
            // the unprefixed ones.
            string host;
            host = $"api-{builder.Host}";

            output.AddRange(GetApiUrls(host));
        }
        
        return output;
    }

    private static IEnumerable<Uri> GetApiUrls(string address)
    {
        var builder = new UriBuilder(address);

        if (!address.Contains($":{builder.Port}"))
        {
            builder.Port = -1;
        }

        // Captured before the scheme change because the builder is changed afterwards.
        var originalUrl = builder.Uri;

        if (builder.Scheme.EqualsCI("http"))
        {
            builder.Scheme = "https";
            builder.Port = -1;
            yield return builder.Uri;
        }

        yield return originalUrl;
    }
}
