/*
 * Builds URL query strings from route values and checks whether a string is a syntactically valid
 * email address.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using System.Web.Routing;
using Assemble.Common.Core.Extensions;

namespace Assemble.Common.Extensions
{
    public static class StringExtensions
    {
        public static string ToQueryString(this RouteValueDictionary source, bool removeEmptyEntries)
        {
            // Each key and value is URL-encoded and joined with "&" after a leading "?"; with
            // removeEmptyEntries, null or empty values are dropped, otherwise null becomes empty,
            // so {a=1, b=null} gives "?a=1" or "?a=1&b=".
            return $"?{StringExtensionsCore.StringJoin(source.Where(kvp => !removeEmptyEntries || (kvp.Value != null && !string.IsNullOrEmpty(kvp.Value.ToString()))).Select(kvp => HttpUtility.UrlEncode(kvp.Key) + "=" + HttpUtility.UrlEncode(kvp.Value != null ? kvp.Value.ToString() : string.Empty)), "&")}";
        }
        public static bool IsValidEmail(this string email)
        {
            // Null returns false, and surrounding whitespace is trimmed before validation.
            return email != null
                && new EmailAddressAttribute().IsValid(email.Trim());

        }
    }
}
