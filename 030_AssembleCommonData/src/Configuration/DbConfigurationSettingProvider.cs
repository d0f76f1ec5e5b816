/*
 * Loads configuration key/value pairs from the ConfigurationSetting table through Dapper into the
 * provider's Data dictionary, matching keys case-insensitively.
 */
using Dapper;
using Microsoft.Extensions.Configuration;
using System.Data.SqlClient;

namespace Assemble.Common.Data.Configuration;

#nullable disable

public class DbConfigurationSettingProvider : ConfigurationProvider
{
    private readonly string? _connectionString;

    public DbConfigurationSettingProvider(string? connectionStringString)
    {
        _connectionString = connectionStringString;
    }

    public override void Load()
    {
        // Each Load uses a fresh connection that is disposed afterward; Dapper opens it for the
        // query.
        using (var sqlConnection = new SqlConnection(_connectionString))
        {
            var settings = sqlConnection.Query("select SettingKey, Value from ConfigurationSetting");
            // Two rows whose keys differ only by case count as duplicates, so ToDictionary throws
            // and nothing is loaded.
            Data = settings.ToDictionary(d => (string)d.SettingKey, d => (string)d.Value, StringComparer.OrdinalIgnoreCase);
        }
    }
}
