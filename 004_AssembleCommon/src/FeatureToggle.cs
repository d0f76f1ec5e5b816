/*
 * Reads a feature flag from app settings, using the enum member's name as the setting key. The
 * flag is on only when that value parses as a boolean true.
 */
using Assemble.Common.Core.Utility;
using Assemble.Public.Logging;
using Microsoft.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Assemble.Common
{
    public static class FeatureToggle
    {
        private static ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

        public static bool IsEnabled(FeatureToggleFlags flag)
        {
            try
            {

                string settingValue = ConfigurationManagerWrapper.GetAppSetting(flag.ToString());
                bool boolValue = false;

                // A missing or non-boolean value such as "yes" fails TryParse and falls through to
                // false; "True" and "false" parse in any letter case.
                if (bool.TryParse(settingValue, out boolValue))
                {
                    return boolValue;
                }
            }
            catch (System.Exception ex)
            {
                // Any exception while reading the setting is logged and swallowed, and the flag
                // then reads as off.
                Logger.LogError("Error checking feature toggle {0}: {1}", flag, ex);
            }

            return false;
        }
    }
}
