using System;
using System.Collections.Generic;
using System.Linq;

namespace Assemble.Domain.Entities.Tenant
{
    public class TenantRecord
    {
        public int Id { get; set; }

        public string Name { get; set; }
        public string Site { get; set; }
        public string Domain { get; set; }

        public string DatabaseHost { get; set; }
        public string DatabaseName { get; set; }
        public string DatabaseUser { get; set; }
        public string DatabasePassword { get; set; }
        public bool MultiTenantEnabled { get; set; }
        public string AllowedOriginsRaw { get; set; }
        
        /// <summary>
        /// The incoming URI can be the making of Satan himself, every fake Tom and Dick
        /// will be emulating our hosting website to try and get access to script hosting. 
        /// We cannot allow a wildcard host, because the scripting service in any form
        /// allows you to script.  My suggestion is a comma delimited list excluding that
        /// very specific uri portion.  Again, cannot allow a wildcard URI, as that openly
        /// throws the gates open.
        /// 
        /// Using a wildcard character that will get transformed into the tenant site as
        /// a middle-of-the-line suggestion could be ok, but I would still prefer an 
        /// explicit list.
        /// 
        /// About half way through implementing this, I understood why this method needed
        /// to be this complex.  Reason being that the nginx api gateway provides a string
        /// that holds the origin, which can be anything with a comma between them.  None
        /// of the distinct strings in that string are allowed, but what nginx does do is
        /// if it encounters any origin, then it fails the entire request, which makes the
        /// error handling for that edge case cumbersome.  Therefore I have decided to make
        /// it more difficult for the user, and try as much as possible to suggest a compliant
        /// list of origin keys.
        /// </summary>
        public List<string> AllowedOrigins => GetValidUrls(AllowedOriginsRaw, Domain, Site);
        
        /// <summary>
        /// Always includes https and http for the trimmed domain. In raw entries, "*" becomes the
        /// site, separators are ';' or ',', and each entry is reduced to scheme and host, so paths
        /// and ports are dropped.
        /// </summary>
        private static List<string> GetValidUrls(string rawUris, string tenantDomain, string site)
        {
            var urls = new List<string>();
    
            // Add tenant domain URLs if available
                if (!string.IsNullOrWhiteSpace(tenantDomain))
                {
                    urls.Add($"https://{tenantDomain.Trim()}");
                    urls.Add($"http://{tenantDomain.Trim()}");
                }

                // Process user-defined origins
                if (!string.IsNullOrWhiteSpace(rawUris))
                {
                    // A null site makes Replace remove "*" altogether.
                    rawUris = rawUris.Replace("*", site);
                    var customOrigins = rawUris.Split(new[] { ';', ',' })
                                               .Select(uri =>
                                               {
                                                   if (Uri.TryCreate(uri.Trim(), UriKind.Absolute, out var parsedUri) &&
                                                       (parsedUri.Scheme == Uri.UriSchemeHttps || parsedUri.Scheme == Uri.UriSchemeHttp))
                                                   {
                                                       // Entries that are not absolute http or https become
                                                       // null and are filtered out. Distinct applies only
                                                       // to the custom list, so it may still repeat a
                                                       // domain URL.
                                                       return $"{parsedUri.Scheme}://{parsedUri.Host}";
                                                   }
                                                   return null;
                                               })
                                               .Where(root => !string.IsNullOrEmpty(root))
                                               .Distinct()
                                               .ToList();

                    if (customOrigins != null && customOrigins.Any())
                    {
                        urls.AddRange(customOrigins);
                    }
                }

                return urls;
        }
    }
}
