/*
 * Base provider that memoises RetrieveValue results per name in a static, process-wide dictionary
 * and fetches again once an entry's local-time expiry has passed. The cache is keyed only by name
 * and shared by every subclass and instance, so different providers asking for the same name read
 * each other's entries.
 */
using Assemble.Common.Environment;
using System.Collections.Concurrent;

namespace Assemble.Common.Data.Environment;

public abstract class CachingConfigurationProvider : IConfigurationProvider
{
    private static readonly ConcurrentDictionary<string, CacheEntry> Cache = new ConcurrentDictionary<string, CacheEntry>();
    protected abstract string? RetrieveValue(string name);
    protected abstract TimeSpan DefaultCacheTime { get; }
    public string? GetValue(string name, TimeSpan? cacheTime = null)
    {
        lock (name)
        {
            if (!Cache.TryGetValue(name, out var entry) || entry.Expires < DateTime.Now)
            {
                var value = RetrieveValue(name);
                // Null results are cached too, so a missing setting is not retried until it
                // expires. A caller's cacheTime only takes effect when the entry is refreshed.
                entry = Cache[name] = new CacheEntry(value, cacheTime ?? DefaultCacheTime);
            }

            return entry.Value;
        }
    }

    class CacheEntry
    {
        public CacheEntry(string? value, TimeSpan expiration)
        {
            Expires = DateTime.Now + expiration;
            Value = value;
        }

        public DateTime Expires { get; }
        public string? Value { get; }
    }
}
