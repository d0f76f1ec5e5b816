/*
 * Keeps a cache in step with NHibernate writes. After an insert or update, the entity is stored in
 * the cache service; after a delete, it is invalidated. Only entities implementing ICacheableItem
 * are touched, and others pass through unchanged. The async handlers call the sync ones and return
 * a completed task, so the cache call finishes before the task is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Assemble.Common.Caching;
using Assemble.Common.Core.Utility;
using NHibernate.Event;

namespace Assemble.Common.Data.Caching;

public class NHibernateTransactionCacheEventListener<T> 
    : INHibernateTransactionCacheEventListener, IPostInsertEventListener, IPostUpdateEventListener, IPostDeleteEventListener
    where T: ICacheableItem
{
    private readonly ICacheService _cacheService;
    /// <summary>
    /// Read once per listener from an app setting named after T, e.g. OrderCacheTimeInSeconds for T
    /// named Order. A missing setting gives 60, and a non-numeric value makes int.Parse throw
    /// during construction. Cache applies this lifetime to any ICacheableItem the event carries,
    /// not only to T.
    /// </summary>
    private readonly int _cacheTimeInSeconds = int.Parse(ConfigurationManagerWrapper.GetAppSetting(typeof(T).Name + "CacheTimeInSeconds") ?? "60");

    public NHibernateTransactionCacheEventListener(ICacheService cacheService)
    {
        _cacheService = cacheService;
    }

    private void Cache(AbstractPostDatabaseOperationEvent @event)
    {
        if (@event.Entity is ICacheableItem cacheableItem)
            _cacheService.Set(cacheableItem, _cacheTimeInSeconds);
    }

    public Task OnPostInsertAsync(PostInsertEvent @event, CancellationToken cancellationToken)
    {
        OnPostInsert(@event);
        return Task.CompletedTask;
    }

    public void OnPostInsert(PostInsertEvent @event)
    {
        Cache(@event);
    }

    public Task OnPostUpdateAsync(PostUpdateEvent @event, CancellationToken cancellationToken)
    {
        OnPostUpdate(@event);
        return Task.CompletedTask;
    }

    public void OnPostUpdate(PostUpdateEvent @event)
    {
        Cache(@event);
    }

    public Task OnPostDeleteAsync(PostDeleteEvent @event, CancellationToken cancellationToken)
    {
        OnPostDelete(@event);
        return Task.CompletedTask;
    }

    public void OnPostDelete(PostDeleteEvent @event)
    {
        if (@event.Entity is ICacheableItem cacheableItem)
            _cacheService.Invalidate(cacheableItem);
    }
}
