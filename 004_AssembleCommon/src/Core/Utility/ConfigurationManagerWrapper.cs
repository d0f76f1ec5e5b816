using System.Configuration;

namespace Assemble.Common.Core.Utility
{
    /// <summary>
    /// Reads the application's configuration file; null when the key or name is absent.
    /// </summary>
    public static class ConfigurationManagerWrapper
    {
        public static string GetAppSetting(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }

        public static string GetConnectionString(string name)
        {
            return ConfigurationManager.ConnectionStrings[name]?.ConnectionString;
        }
    }
}
