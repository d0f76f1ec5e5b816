/*
 * Declares a cache contract with three ways to address entries. A plain string key holds untyped
 * data, a cache id is read back as a typed ICacheableItem, and an item supplies its own ids
 * through CacheIds. Every operation has a synchronous form and a Task-returning twin. One Get
 * overload also takes a validity check and a creator, for get-or-create use.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Assemble.Common.Caching
{
    /// <summary>
    /// Interface that allows scalable caching to happen in a pluggable way.
    /// </summary>
    public interface ICacheService
    {
        object Get(string key);
        Task<object> GetAsync(string key);

        TItem Get<TItem>(string cacheId) where TItem : ICacheableItem;
        Task<TItem> GetAsync<TItem>(string cacheId) where TItem : ICacheableItem;

        void Set(string key, object data, int cacheTime);
        Task SetAsync(string key, object data, int cacheTime);
        bool IsSet(string key);
        Task<bool> IsSetAsync(string key);
        void Invalidate(string key);
        Task InvalidateAsync(string key);

        void Set<TItem>(TItem item, int cacheTime) where TItem : ICacheableItem;
        Task SetAsync<TItem>(TItem item, int cacheTime) where TItem : ICacheableItem;

        void Invalidate<TItem>(TItem item) where TItem : ICacheableItem;
        Task InvalidateAsync<TItem>(TItem item) where TItem : ICacheableItem;


        void Invalidate<TItem>(string cacheId) where TItem : ICacheableItem;
        Task InvalidateAsync<TItem>(string cacheId) where TItem : ICacheableItem;

        void Set(ICacheableItem item, int cacheTime);
        Task SetAsync(ICacheableItem item, int cacheTime);

        void Invalidate(ICacheableItem item);
        Task InvalidateAsync(ICacheableItem item);

        /// <summary>
        /// Takes the item type as a run-time value, for callers that have no compile-time type
        /// argument.
        /// </summary>
        void Invalidate(Type type, string cacheId);
        Task InvalidateAsync(Type type, string cacheId);

        /// <summary>
        /// Default values such as cacheTime = 60 are bound at the call site. Calls made through
        /// this interface therefore pass 60, whatever default an implementation declares.
        /// </summary>
        TItem Get<TItem>(string cacheId, Func<TItem, bool> validCheck, Func<TItem> creator, int cacheTime = 60) where TItem : ICacheableItem;
        Task<TItem> GetAsync<TItem>(string cacheId, Func<TItem, bool> validCheck, Func<TItem> creator, int cacheTime = 60) where TItem : ICacheableItem;

    }

    public interface ICacheableItem
    {
        IEnumerable<string> CacheIds { get; }
    }
}
