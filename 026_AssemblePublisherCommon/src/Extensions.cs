/*
 * General helpers for sequences, strings, stacks, a WPF dispatcher and ObservableCollection
 * ordering.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace Assemble.Publisher.Common
{
	public static class Extensions
	{
		public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
		{
			// A null source or action does nothing instead of throwing.
			if (source != null && action != null)
			{
				foreach (T value in source)
				{
					action(value);
				}
			}
		}

		public static string Truncate(this string value, int maxLength)
		{
			if (string.IsNullOrEmpty(value)) return value;
			// Null or empty input comes back unchanged. "Hello" with 3 gives "Hel". A negative
			// maxLength makes Substring throw.
			return value.Length <= maxLength ? value : value.Substring(0, maxLength);
		}

		/// <summary>
		/// This is an iterator, so the Guard checks and every conversion run only when enumeration
		/// starts, not at the call.
		/// </summary>
		public static IEnumerable<TOutput> Map<TOutput, TInput>(this IEnumerable<TInput> source, Converter<TInput, TOutput> converter)
		{
			Guard.NotNull(source, "source");
			Guard.NotNull(converter, "converter");
			foreach (TInput value in source)
			{
				yield return converter(value);
			}
		}

		public static void AddRange<T>(this ICollection<T> source, params IEnumerable<T>[] range)
		{
			foreach (var collection in range)
			{
				// Each collection goes through ForEach, so a null entry in range is skipped
				// silently.
				collection.ForEach(i => source.Add(i));
			}
		}

		public static bool TryPeek<T>(this Stack<T> stack, out T value)
		{
			if (stack.Count > 0)
			{
				value = stack.Peek();
				return true;
			}
			value = default(T);
			return false;
		}

		public static bool TryPop<T>(this Stack<T> stack, out T value)
		{
			if (stack.Count > 0)
			{
				value = stack.Pop();
				return true;
			}
			value = default(T);
			return false;
		}

		public static bool EqualsCI(this string s, string value)
		{
			// A null s equals only a null value. Comparison uses the current culture.
			return s != null ? s.Equals(value, StringComparison.CurrentCultureIgnoreCase) : value == null;
		}

		public static bool ContainsCI(this string s, string value)
		{
			// Both strings are lowercased with the current culture. A null s gives false, but
			// value must not be null.
			return s != null && s.ToLower().Contains(value.ToLower());
		}

		public static bool StartsWithCI(this string s, string value)
		{
			return s != null && s.StartsWith(value, StringComparison.CurrentCultureIgnoreCase);
		}

		public static bool EndsWithCI(this string s, string value)
		{
			return s != null && s.EndsWith(value, StringComparison.CurrentCultureIgnoreCase);
		}

		public static void InvokeIfNeeded(this Dispatcher dispatcher, Action action)
		{
			// From another thread the action runs synchronously on the dispatcher's thread and
			// this call blocks until it finishes. On that thread itself it runs directly.
			if (!dispatcher.CheckAccess())
				dispatcher.Invoke(action);
			else
				action();
		}

		/// <summary>
		/// An in-place, stable bubble sort in ascending key order. It uses Move so bound views
		/// receive move notifications instead of a reset. For keys [3,1,2], i=2 moves 3 past 1 and
		/// then past 2, giving [1,2,3]; the pass with i=1 changes nothing.
		/// </summary>
		public static void Sort<TSource, TKey>(this ObservableCollection<TSource> source, Func<TSource, TKey> keySelector)
		{
			if (source == null)
				return;

			Comparer<TKey> comparer = Comparer<TKey>.Default;

			for (int i = source.Count - 1; i >= 0; i--)
			{
				for (int j = 1; j <= i; j++)
				{
					if (comparer.Compare(keySelector(source[j - 1]), keySelector(source[j])) > 0)
					{
						source.Move(j - 1, j);
					}
				}
			}
		}

		/// <summary>
		/// The same bubble sort with the comparison flipped, giving descending key order; equal
		/// keys keep their relative order.
		/// </summary>
		public static void SortReverse<TSource, TKey>(this ObservableCollection<TSource> source, Func<TSource, TKey> keySelector)
		{
			if (source == null)
				return;

			Comparer<TKey> comparer = Comparer<TKey>.Default;

			for (int i = source.Count - 1; i >= 0; i--)
			{
				for (int j = 1; j <= i; j++)
				{
					if (comparer.Compare(keySelector(source[j - 1]), keySelector(source[j])) < 0)
					{
						source.Move(j - 1, j);
					}
				}
			}
		}
	}
}
