/*
 * Exception whose message names the tenant site and appends any extra detail.
 */
using System;

namespace Assemble.Domain.Exceptions;

public class InvalidTenantException : Exception
{
    private readonly string _message;
    private readonly string _site;

    public InvalidTenantException(string site = null, string message = "")
    {
        _site = site ?? "unknown";
        if (!string.IsNullOrWhiteSpace(message))
        {
            _message = " => " + message;
        }
    }

    /// <summary>
    /// Site "abc" with message "expired" gives "Tenant 'abc' is not valid =&gt; expired". A null
    /// site shows as unknown.
    /// </summary>
    public override string Message => $"Tenant '{_site}' is not valid{_message}";
}
