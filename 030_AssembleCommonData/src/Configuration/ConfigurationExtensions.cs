/*
 * Registers a database-backed configuration source on the builder and returns the same builder so
 * calls chain. Its values override sources added earlier and are overridden by later ones.
 */
using Microsoft.Extensions.Configuration;

namespace Assemble.Common.Data.Configuration;

public static class ConfigurationExtensions
{
    public static IConfigurationBuilder AddDbConfigurationSettingProvider(
        this IConfigurationBuilder configuration, string connectionString)
    {
        configuration.Add(new DbConfigurationSettingSource(connectionString));
        return configuration;
    }
}
