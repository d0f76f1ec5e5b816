/*
 * Sets the given principal as the current user on the executing thread and, only while an ASP.NET
 * request context exists, on that request as well.
 */
using System.Security.Principal;
using System.Threading;
using System.Web;
using Assemble.Public.Logging;


namespace Assemble.Common.Extensions
{
    public static class PrincipalExtensions
    {
        public static readonly ILogger Logger = LogManagerWrapper.GetCurrentClassLogger();

        public static void Set(this IPrincipal principal)
        {
            Thread.CurrentPrincipal = principal;
            if (HttpContext.Current != null)
            {
                HttpContext.Current.User = principal;
            }
        }
    }
}
