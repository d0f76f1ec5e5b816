/*
 * Reduces a host name to its registrable-looking part by keeping the last two labels, but only for
 * three-label DNS names.
 */
using System;
using System.Collections.Generic;


namespace Assemble.Common.Extensions
{
    public static class UriExtensions
    {
        public static string GetBaseDomain(string domainName)
        {
            var domainParts = domainName.Split('.');
            if (domainParts.Length != 3)
                return domainName;

            var parts = new List<string>(domainParts);
            var numberOfEntriesToDrop = domainParts.Length - 2;
            parts.RemoveRange(0, numberOfEntriesToDrop);
            return parts[0] + "." + parts[1];
        }

        public static string GetBaseDomain(this Uri uri)
        {
            // IP addresses and other non-DNS hosts are returned as-is, without any trimming.
            if (uri.HostNameType == UriHostNameType.Dns)
            {
                return GetBaseDomain(uri.DnsSafeHost);
            }
            return uri.Host;
        }
    }
}
