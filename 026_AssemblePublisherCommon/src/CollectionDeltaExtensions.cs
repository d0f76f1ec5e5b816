/*
 * Reconciles a collection with an update by key: update items whose key is missing from the source
 * are added, and source items whose key is absent from the update are removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Assemble.Publisher.Common
{
	public static class CollectionDeltaExtensions
	{
		public static void Apply<TItem, TKey>(this ICollection<TItem> source, ICollection<TItem> update, Func<TItem, TKey> keySelector)
		{
			var toAdd = update.Where(u => !source.Any(s => Equals(keySelector(s), keySelector(u)))).ToList();

			var toRemove = source.Where(s => !update.Any(u => Equals(keySelector(s), keySelector(u)))).ToList();

			// Both lists are built before any change, so the removals and additions cannot disturb
			// the queries; items present in both keep the source's own instance.
			foreach (var item in toRemove)
				source.Remove(item);

			foreach (var item in toAdd)
				source.Add(item);
		}

	}
}
