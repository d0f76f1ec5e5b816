/*
 * Implements ICacheService with no storage, so every lookup behaves as a miss. Every Get returns
 * null or default(TItem), IsSet reports false, and every Set and Invalidate does nothing. The
 * async members return tasks that are already complete and carry the same results, so awaiting
 * them never waits. It can stand in wherever an ICacheService is required and nothing should be
 * cached.
 */
using Assemble.Common.Caching;
using System;
using System.Threading.Tasks;

namespace Assemble.Common.Caching
{
    public class NoOptCacheService : ICacheService
    {
        public object Get(string key)
        {
            return null;
        }

        /// <summary>
        /// For a reference-type TItem, default is null; for a value type, it is the
        /// zero-initialised value.
        /// </summary>
        public TItem Get<TItem>(string cacheId) where TItem : ICacheableItem
        {
            return default(TItem);
        }

        public void Set(string key, object data, int cacheTime)
        {

        }

        public bool IsSet(string key)
        {
            return false;
        }

        public void Invalidate(string key)
        {
        }

        public void Set<TItem>(TItem item, int cacheTime) where TItem : ICacheableItem
        {
        }

        public void Invalidate<TItem>(TItem item) where TItem : ICacheableItem
        {
        }

        public void Invalidate<TItem>(string cacheId) where TItem : ICacheableItem
        {
        }

        public void Set(ICacheableItem item, int cacheTime)
        {
        }

        public void Invalidate(ICacheableItem item)
        {
        }

        public void Invalidate(Type type, string cacheId)
        {
        }

        /// <summary>
        /// Neither validCheck nor creator is called. The caller receives default(TItem), not a
        /// freshly created item.
        /// </summary>
        public TItem Get<TItem>(string cacheId, Func<TItem, bool> validCheck, Func<TItem> creator, int cacheTime = 60) where TItem : ICacheableItem
        {
            return default(TItem);
        }

        public Task<object> GetAsync(string key)
        {
            // FromResult wraps the value in a task that is already complete, so an awaiting caller
            // continues at once.
            return Task.FromResult<object>(null);
        }

        public Task<TItem> GetAsync<TItem>(string cacheId) where TItem : ICacheableItem
        {
            return Task.FromResult<TItem>(default(TItem));
        }

        public Task SetAsync(string key, object data, int cacheTime)
        {
            // Task.CompletedTask is one shared completed task, so no new Task is allocated per
            // call.
            return Task.CompletedTask;
        }

        public Task<bool> IsSetAsync(string key)
        {
            return Task.FromResult<bool>(false);
        }

        public Task InvalidateAsync(string key)
        {
            return Task.CompletedTask;
        }

        public Task SetAsync<TItem>(TItem item, int cacheTime) where TItem : ICacheableItem
        {
            return Task.CompletedTask;
        }

        public Task InvalidateAsync<TItem>(TItem item) where TItem : ICacheableItem
        {
            return Task.CompletedTask;
        }

        public Task InvalidateAsync<TItem>(string cacheId) where TItem : ICacheableItem
        {
            return Task.CompletedTask;
        }

        public Task SetAsync(ICacheableItem item, int cacheTime)
        {
            return Task.CompletedTask;
        }

        public Task InvalidateAsync(ICacheableItem item)
        {
            return Task.CompletedTask;
        }

        public Task InvalidateAsync(Type type, string cacheId)
        {
            return Task.CompletedTask;
        }

        public Task<TItem> GetAsync<TItem>(string cacheId, Func<TItem, bool> validCheck, Func<TItem> creator, int cacheTime = 60) where TItem : ICacheableItem
        {
            return Task.FromResult<TItem>(default(TItem));
        }
    }
}
