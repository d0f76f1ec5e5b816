/*
 * Builds a URL query string from route values and checks whether a string is a well-formed email
 * address.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;


namespace Assemble.Common.Extensions
{
    public static class StringExtensions
    {
        public static string ToQueryString(this Microsoft.AspNetCore.Routing.RouteValueDictionary source, bool removeEmptyEntries)
        {
            // Keys and values are URL-encoded, a null value becomes empty text, and
            // removeEmptyEntries drops null or empty values; the result always starts with "?",
            // even when no pair remains.
            return "?" + source
                .Where(kvp => !removeEmptyEntries || ((kvp.Value != null) && !string.IsNullOrEmpty(kvp.Value.ToString())))
                .Select(kvp => HttpUtility.UrlEncode(kvp.Key) + "=" + HttpUtility.UrlEncode(kvp.Value != null ? kvp.Value.ToString() : string.Empty))
                .StringJoin("&");
        }

        public static bool IsValidEmail(this string email)
        {
            // A null string gives false without reaching the attribute, and surrounding whitespace
            // is trimmed before validation.
            return email != null && new EmailAddressAttribute().IsValid(email.Trim());
        }
    }
}
