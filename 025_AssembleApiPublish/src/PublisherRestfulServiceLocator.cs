/*
 * Turns a site name typed by a user into a reachable publish API URL. BuildCandidateUrls expands
 * the input into an ordered list of URIs, and GetApiUrl tries them in that order through the
 * publish service, returning the first that ValidateUrl accepts, or null if none do. Trying a
 * candidate sets the service's URL, so afterwards the service holds the winner, or the last URL
 * tried when every candidate fails. A candidate that throws is logged and skipped.
 */
using Assemble.Api.Publish;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Assemble.Api.Publish
{
    internal class PublisherRestfulServiceLocator
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        //Domains for internal users
        private static readonly string[] AsmDomains =
        {
            ".vendor.example",
            ".au.vendor.example",
            ".stg.vendor-internal.example",
            ".vendor-internal.example"
        };

        private readonly IAuthenticatedPublishService _publishService;

        public PublisherRestfulServiceLocator(IAuthenticatedPublishService publishService)
        {
            _publishService = publishService;
        }

        /// <summary>
        /// Obtain an API URL given:
        /// 
        /// - A URL starting with 'http://' or 'https://'
        /// - A URL with no scheme component: e.g. 'something'
        /// - A hostname starting with 'stg.' and ending with '.vendor-internal.example': something.stg.vendor-internal.example
        /// - A hostname ending with '.vendor-internal.example': something.vendor-internal.example
        /// 
        /// </summary>
        public Uri GetApiUrl(string siteName)
        {
            var candidateUrls = BuildCandidateUrls(siteName);

            foreach (var url in candidateUrls)
            {
                try
                {
                    Logger.Debug("Attempting connection to '{0}'", url);
                    // Set before validation, so each check runs against this candidate; on success
                    // the service is left configured with it.
                    _publishService.URL = new Uri(url.ToString()).ToString();
                    if (_publishService.ValidateUrl())
                    {
                        Logger.Info("Using '{0}'", url);
                        return url;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("Unable to connect to '{0}'", url, ex);
                }
            }
            // Only logged; callers get null and must handle it.
            Logger.Warn("Unable to locate Fenleno for '{0}'", siteName);
            return null;
        }

        private static IEnumerable<Uri> BuildCandidateUrls(string address)
        {
            var candidateUrls = new List<Uri>();

            var rawAddress = address;
            if (!rawAddress.StartsWithCI("http://") && !rawAddress.StartsWithCI("https://"))
            {
                rawAddress = "https://" + rawAddress;
            }
            UriBuilder builder = new UriBuilder(rawAddress);
            // For localhost on port 3000, a fixed local address is tried before every other
            // candidate.
            if (builder.Host.Equals("localhost", StringComparison.InvariantCultureIgnoreCase) &&
                builder.Port == 3000)
            {
                candidateUrls.Add(new Uri("http://localhost:8735/"));
            }
            // An explicit port survives only if the input text shows it, as in "myco:8080";
            // otherwise -1 drops it so the scheme's default port applies.
            if (!address.Contains($":{builder.Port}"))
                builder.Port = -1; // using default port
            if (builder.Scheme == string.Empty)
                builder.Scheme = "http"; // default to http
            var userSpecifiedUrl = builder.ToString();
            candidateUrls.AddRange(GetApiUrls(userSpecifiedUrl));


            //hostname suffixes
            if (!builder.Host.Contains('.'))
            {
                foreach (var domain in AsmDomains)
                {
                    // No scheme here, so UriBuilder reads it as http and GetApiUrls also offers
                    // the https form first.
                    var testAddress = builder.Host + domain;
                    candidateUrls.AddRange(GetApiUrls(testAddress));
                }
            }
            return candidateUrls;
        }

        /// <summary>
        /// For an http address, yields the https form before the original; any other scheme yields
        /// only the original.
        /// </summary>
        private static IEnumerable<Uri> GetApiUrls(string address)
        {
            UriBuilder builder = new UriBuilder(address);
            if (!address.Contains($":{builder.Port}"))
                builder.Port = -1; // using default port
            Uri originalUrl = builder.Uri;

            if (builder.Scheme.EqualsCI("http"))
            {
                builder.Scheme = "https";
                // Cleared so an http port is not carried over to https.
                builder.Port = -1;
                yield return builder.Uri;
            }
            yield return originalUrl;

        }
    }
}
