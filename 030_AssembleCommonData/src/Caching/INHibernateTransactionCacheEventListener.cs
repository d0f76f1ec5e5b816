namespace Assemble.Common.Data.Caching;

/// <summary>
/// Marks the NHibernate post-event listeners that keep the cache in step with ORM writes.
/// </summary>
public interface INHibernateTransactionCacheEventListener
{
}
