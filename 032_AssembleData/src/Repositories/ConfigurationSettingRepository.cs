/*
 * Repository for configuration settings stored through a Dapper-based generic repository, reading
 * them by client visibility or by their unique SettingKey. InsertOrUpdate upserts by first looking
 * up the row with the same key and then either updating it or inserting a new one.
 */
using Assemble.Data.Interfaces;

using Assemble.Domain.Entities;

using MicroOrm.Dapper.Repositories;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Assemble.Data.Repositories
{
    public class ConfigurationSettingRepository : DapperRepository<ConfigurationSetting>, IConfigurationSettingRepository
    {
        public ConfigurationSettingRepository(IDbConnection connection) : base(connection)
        {
        }

        /// <summary>
        /// Only rows whose ClientVisible flag is true are returned, copied into a list.
        /// </summary>
        public List<Domain.Entities.ConfigurationSetting> GetClientSettings() => this.FindAll(config => config.ClientVisible).ToList();

        public async Task<List<ConfigurationSetting>> GetClientSettingsAsync() => (await FindAllAsync(config => config.ClientVisible)).ToList();

        /// <summary>
        /// Returns null when no row has this key.
        /// </summary>
        public ConfigurationSetting? GetByKey(string key)
        {
            return this.Find(x => x.SettingKey == key);
        }

        public async Task<ConfigurationSetting?> GetByKeyAsync(string key)
        {
            return await this.FindAsync(x => x.SettingKey == key);
        }

        /// <summary>
        /// The lookup and the write are separate calls, so the upsert is not atomic. The same
        /// instance that was passed in is returned, now carrying the stored Id on update.
        /// </summary>
        public ConfigurationSetting? InsertOrUpdate(ConfigurationSetting setting)
        {
            var toChange = this.Find(x => x.SettingKey == setting.SettingKey);
            if (toChange != null)
            {
                // Update goes by the entity's key fields, so the passed setting takes the stored
                // row's identity.
                setting.Id = toChange.Id;
                Update(setting);
            }
            else
            {
                Insert(setting);
            }

            return setting;
        }
    }
}
