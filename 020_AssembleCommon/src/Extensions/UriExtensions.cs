/*
 * Reduces host names to their last two labels so that hosts can be compared by base domain.
 */
using System;
using System.Collections.Generic;

namespace Assemble.Common.Extensions
{
    public static class UriExtensions
    {
        public static string GetBaseDomain(string domainName)
        {
            var hostnameParts = domainName.Split('.');

            if (hostnameParts.Length != 3)
                return domainName;

            var parts = new List<string>(hostnameParts);
            var start = hostnameParts.Length - 2;
            parts.RemoveRange(0, start);

            return parts[0] + "." + parts[1];
        }

        public static string GetBaseDomain(this Uri uri)
        {
            // IP addresses and other non-DNS hosts return the raw Host without trimming.
            if (uri.HostNameType == UriHostNameType.Dns)
                return GetBaseDomain(uri.DnsSafeHost);

            return uri.Host;
        }
    }
}
