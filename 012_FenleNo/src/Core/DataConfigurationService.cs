/*
 * Reads and writes string configuration settings stored as key and value records, logging each
 * access. Reads match the key exactly and differ only in what they return when no setting exists.
 */
using Assemble.Data.Interfaces;
using Assemble.Domain.Entities;
using System.Collections.Generic;



using FenleNo.Interfaces;
using Microsoft.Extensions.Logging;
using Assemble.Public.Logging;

namespace FenleNo.Core
{
	public class DataConfigurationService : IConfigurationService
	{
		private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();
		private readonly IConfigurationSettingRepository _repository;

		public DataConfigurationService(IConfigurationSettingRepository repository)
		{
			_repository = repository;
		}

		public string Get(string key)
		{
			Logger.LogTrace("Getting value by key: {0}", key);

			var config = _repository.Find(cs => cs.SettingKey == key);

			// A missing setting and a null value both come back as an empty string.
			return config?.Value ?? string.Empty;
		}

		public async System.Threading.Tasks.Task<string> GetAsync(string key)
		{
			Logger.LogTrace("Getting value by key: {0}", key);

			var config = await _repository.FindAsync(cs => cs.SettingKey == key);

			return config?.Value ?? string.Empty;
		}

		public string Get(string key, string fallback)
		{
			Logger.LogTrace("Getting value by key: {0} with fallback {1}", key, fallback);

			var config = _repository.Find(configSetting => configSetting.SettingKey == key);

			// Unlike Get(key), a found setting with a null value returns null, not the fallback.
			return config == null ? fallback : config.Value;
		}

		public void Set(string key, string value)
		{
			Logger.LogDebug("Setting key '{0} to value '{1}'.", key, value);

			// Upsert: an existing setting is reused so its record is updated in place; otherwise a
			// new one is created before InsertOrUpdate.
			var config = _repository.Find(cs => cs.SettingKey == key) ?? new ConfigurationSetting();
			config.SettingKey = key;
			config.Value = value;
			_repository.InsertOrUpdate(config);
		}

		public IEnumerable<ConfigurationSetting> GetAll()
		{
			return _repository.FindAll();
		}
	}
}
