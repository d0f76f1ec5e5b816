/*
 * Resolves the authentication endpoint URL from environment settings, using the hub-service
 * settings when the "use-hub-service" flag is on (it defaults to false when absent) and the
 * "auth/url" setting otherwise.
 */
using System;
using Assemble.Common.Environment;

namespace Assemble.Common.Extensions
{
    public static class EnvironmentServiceExtensions
    {
        public static string GetAuthUrl(this IEnvironmentService environmentService)
        {
            if (environmentService.GetSettingBool("use-hub-service", false))
            {
                var url = environmentService.GetSetting("HubServiceUrl");

                // A blank or whitespace-only HubServiceUrl falls through to the "hubservice/url"
                // key, whose value is returned as is.
                if (!String.IsNullOrWhiteSpace(url))
                    return url;

                return environmentService.GetSetting("hubservice/url");
            }
            else
                return environmentService.GetSetting("auth/url");
        }
    }
}
