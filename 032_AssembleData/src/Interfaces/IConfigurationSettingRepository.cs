using System.Collections.Generic;
using System.Threading.Tasks;
using Assemble.Domain.Entities;
using MicroOrm.Dapper.Repositories;
using MicroOrm.Dapper.Repositories.SqlGenerator;
using Assemble.Data.Repositories;

namespace Assemble.Data.Interfaces;

/// <summary>
/// Settings stored as key and value rows, read by key or as the subset shown to the client.
/// </summary>
public interface IConfigurationSettingRepository : IDapperRepository<ConfigurationSetting>, IReadOnlyDapperRepository<ConfigurationSetting>
{
    /// <summary>
    /// Get a list of configuration file settings for display within the client.
    /// </summary>
    /// <returns>List of <see cref="ConfigurationSetting"/>.</returns>
    List<ConfigurationSetting> GetClientSettings();

    /// <summary>
    /// Get a list of configuration file settings for display within the client.
    /// </summary>
    /// <returns>List of <see cref="ConfigurationSetting"/>.</returns>
    Task<List<ConfigurationSetting>> GetClientSettingsAsync();

    /// <summary>
    /// Gets a configuration setting by key
    /// </summary>
    /// <param name="key">Key</param>
    /// <returns>A configuration setting</returns>
    ConfigurationSetting GetByKey(string key);

    /// <summary>
    /// Gets a configuration setting by key
    /// </summary>
    /// <param name="key">Key</param>
    /// <returns>A configuration setting</returns>
    Task<ConfigurationSetting> GetByKeyAsync(string key);

    /// <summary>
    /// Updates or inserts the specified configuration setting
    /// </summary>
    /// <param name="setting">Configuration Setting to update or insert</param>
    /// <returns>Configuration Setting</returns>
    ConfigurationSetting InsertOrUpdate(ConfigurationSetting setting);
}
