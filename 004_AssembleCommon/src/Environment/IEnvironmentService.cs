/*
 * Reads named settings as string, bool or int, with defaults. It can also read from a given
 * provider type and flags developer environments.
 */
using System;

namespace Assemble.Common.Environment
{
    public interface IEnvironmentService
    {
        string GetSetting(string name);
        bool GetSettingBool(string name, bool defaultValue = false);
        int GetSettingInt(string name, int defaultValue = 0);
        string GetSettingFromSpecificProvider(Type providerType, string name);
        bool IsDeveloperEnvironment { get; }
    }
}
