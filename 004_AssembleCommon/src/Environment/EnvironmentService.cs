/*
 * Resolves a setting by asking each provider in list order and returning the first non-null value.
 * The typed getters parse that value and fall back to the default when it is missing or
 * unparsable.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Assemble.Common.Environment
{
    /// <summary>
    /// Looks a setting up in the providers in the order given; the first non-null value wins.
    /// </summary>
    public class EnvironmentService : IEnvironmentService
    {
        private readonly IList<IConfigurationProvider> _providers;

        public EnvironmentService(IEnumerable<IConfigurationProvider> providers)
        {
            // The providers are copied once here, so later changes to the source sequence are not
            // seen.
            _providers = providers.ToList();
        }

        public string GetSetting(string name)
        {
            return _providers.Select(p => p.GetValue(name)).FirstOrDefault(v => v != null);
        }

        public bool GetSettingBool(string name, bool defaultValue = false)
        {
            // "True" or "false" in any case parses; "yes", "1" or a missing setting gives
            // defaultValue.
            return bool.TryParse(GetSetting(name), out var value) ? value : defaultValue;
        }

        public int GetSettingInt(string name, int defaultValue = 0)
        {
            return int.TryParse(GetSetting(name), out var value) ? value : defaultValue;
        }

        public string GetSettingFromSpecificProvider(Type providerType, string name)
        {
            // Asks only the first provider of that type, with no fallback to the others; null when
            // no provider matches.
            return _providers.FirstOrDefault(providerType.IsInstanceOfType)?.GetValue(name);
        }

        public bool IsDeveloperEnvironment =>
            string.Equals(System.Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"), "Development", StringComparison.OrdinalIgnoreCase);
    }
}
