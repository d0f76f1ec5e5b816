/*
 * A per-request view of the caller: a string key bag, the principal, tenant, user identity, and
 * local-time conversion.
 */
using System;
using System.Security.Principal;

namespace Assemble.Common.Core.Security
{
    public interface IUserRequestContext
    {
        string this[string key] { get; set; }
        IPrincipal User { get; }
        string Tenant { get; }

        string UserId { get; }
        string UserName { get; }
        string UserEmail { get; }

        DateTime ToLocalTime(DateTime utc);
    }
}
