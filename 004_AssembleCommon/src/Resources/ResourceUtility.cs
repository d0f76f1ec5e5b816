using Assemble.Common.Environment;
using System.Text;
using Assemble.Common.Core.Utility;

namespace Assemble.Common.Resources
{
    public static class ResourceUtility
    {
        /// <summary>
        /// The key bytes are the UTF-8 encoding of the setting, so key length equals the setting's
        /// UTF-8 byte length.
        /// </summary>
        public static byte[] GetJwtSigningKey()
        {
            // Use the environment-specific value from the config file
            return Encoding.UTF8.GetBytes(ConfigurationManagerWrapper.GetAppSetting("JwtSigningKey"));
        }

        public static byte[] GetJwtSigningKey(IEnvironmentService environmentService)
        {
            // Use the environment-specific value from the config file
            return Encoding.UTF8.GetBytes(environmentService.GetSetting("JwtSigningKey"));
        }
    }
}
