using System;
using System.Collections.Generic;
using System.Linq;

namespace Assemble.Publisher.Common
{
	public static class CollectionDeltaExtensions
	{
		/// <summary>
		/// Items are matched by key with object.Equals, so two null keys count as the same item.
		/// </summary>
		public static void Apply<TItem, TKey>(this ICollection<TItem> source, ICollection<TItem> update, Func<TItem, TKey> keySelector)
		{
			update.Where(u => !source.Any(s => Equals(keySelector(s), keySelector(u)))).ToList();

			source.Where(s => !update.Any(u => Equals(keySelector(s), keySelector(u)))).ToList();
		}

	}
}
