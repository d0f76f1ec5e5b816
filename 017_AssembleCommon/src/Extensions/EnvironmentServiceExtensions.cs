using Assemble.Common.Environment;
using System;

namespace Assemble.Common.Extensions
{
    public static class EnvironmentServiceExtensions
    {
        /// <summary>
        /// Get the environmental setting for the auth service site.
        /// </summary>
        /// <param name="environmentService">The service.</param>
        /// <returns>System.String.</returns>
        public static string GetAuthUrl(this IEnvironmentService environmentService)
        {
            string authUrl = environmentService.GetSetting("hubservice/url");

            // The "hubservice/url" key is preferred; a null, empty or whitespace value falls back
            // to "HubServiceUrl", which may itself be null.
            if (string.IsNullOrWhiteSpace(authUrl))
            {
                authUrl = environmentService.GetSetting("HubServiceUrl");
            }
            return authUrl;
        }
    }
}
