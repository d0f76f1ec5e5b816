/*
 * Looks up a named string setting, with an optional cache duration.
 */
using System;

namespace Assemble.Common.Environment
{
    public interface IConfigurationProvider
    {
        string GetValue(string name, TimeSpan? cacheTime = null);
    }
}
