/*
 * Contract for reading configuration values by key, with or without a fallback, writing a value,
 * and listing all stored settings.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Assemble.Domain.Entities;

namespace FenleNo.Interfaces
{
    public interface IConfigurationService
    {
        string Get(string key);
        Task<string> GetAsync(string key);

        string Get(string key, string fallback);

        void Set(string key, string value);

        IEnumerable<ConfigurationSetting> GetAll();
    }
}
