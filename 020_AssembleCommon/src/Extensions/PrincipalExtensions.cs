/*
 * Installs a principal as the current identity on the executing thread and also on the request's
 * HttpContext when the code runs inside an ASP.NET request.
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
                HttpContext.Current.User = principal;
        }
    }
}
