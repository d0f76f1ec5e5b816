/*
 * Adapts IConfiguration to the application's provider interface, reading string values under an
 * optional section. The cacheTime argument is ignored, and a null configuration yields null.
 */
using Assemble.Common.Environment;
using Microsoft.Extensions.Configuration;

namespace Assemble.Common.Data.Environment;
#nullable disable
public class NetCoreConfigurationProvider(IConfiguration configuration, string section = null) : Assemble.Common.Environment.IConfigurationProvider
{
    private readonly IConfiguration _configuration = configuration;
    /// <summary>
    /// Section Db becomes Db:, so GetValue("Host") reads Db:Host; a blank section reads top-level
    /// keys.
    /// </summary>
    private readonly string _sectionPrefix = string.IsNullOrWhiteSpace(section) ? string.Empty : (section.EndsWith(":") ? section : section + ":");
    public string GetValue(string name, TimeSpan? cacheTime = null) =>_configuration?.GetValue<string>(_sectionPrefix + name);
} 
