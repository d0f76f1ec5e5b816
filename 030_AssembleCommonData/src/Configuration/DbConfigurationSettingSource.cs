/*
 * Configuration source that passes its connection string to a new DbConfigurationSettingProvider
 * whenever the builder builds, so every build queries the database again.
 */
using Microsoft.Extensions.Configuration;

namespace Assemble.Common.Data.Configuration;

#nullable disable

public class DbConfigurationSettingSource : IConfigurationSource
{
    private readonly string _connectionString;

    public DbConfigurationSettingSource(string connectionString)
    {
        _connectionString = connectionString;
    }
    public IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        return new DbConfigurationSettingProvider(_connectionString);
    }
}
