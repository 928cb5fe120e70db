using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using This.Data;
using This.Internal;

namespace This
{
	/// <summary>
	/// provides extension methods for collection types.
	/// </summary>
	public static class CollectionExtensions
	{
		/// <summary>
		/// returns the only element of a sequence, or a default value if the sequence is empty.
		/// This method throws an exception if there is more than one element in the sequence.
		/// </summary>
		public static T ExclusiveOrDefault<T>(this IEnumerable<T> source)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			// Takes at most two items, which is enough to tell "exactly one" from "more than one"
			// without walking the rest of the sequence. More than one item returns default here
			// rather than throwing.
			var items = source.Take(2).ToArray();
			return items.Length == 1 ? items[0] : default;
		}

		/// <summary>
		/// provides a enumerator of non generic IEnumerable.
		/// </summary>
		public static IEnumerable<object> ForLinq(this IEnumerable collection)
		{
			if (collection == null)
				yield break;
			foreach (var item in collection)
				yield return item;
		}

		/// <summary>
		/// inserts a element after the position specified by indexItem.
		/// </summary>
		public static void InsertAfter<T>(this IList<T> collection, T insertItem, T indexItem)
		{
			Guard.ThrowArgumentNullException(collection);
			var nextIndex = collection.IndexOf(indexItem) + 1;
			// IndexOf gives -1 when indexItem is missing, so nextIndex becomes 0 and insertItem
			// goes in at the front. Only an indexItem at the last position falls through to Add.
			if (nextIndex < 0 || !(nextIndex < collection.Count))
				collection.Add(insertItem);
			else
				collection.Insert(nextIndex, insertItem);
		}

		public static T AddAndReturn<T>(this IList<T> collection, T item)
		{
			Guard.ThrowArgumentNullException(collection);
			collection.Add(item);
			return item;
		}

		/// <summary>
		/// returns a IEnumerable of <typeparamref name="T"/> on the collection <see cref="IObjectExtension.GetSourceItem"/> items.
		/// </summary>
		public static IEnumerable<T> Origins<T>(this ObjectExtensionCollection collection)
		{
			Guard.ThrowArgumentNullException(collection);
			return collection.Select(d => d.GetSourceItem()).OfType<T>();
		}

		/// <summary>
		/// puts all items in the list using the given '<paramref name="with"/>' object.
		/// </summary>
		public static string AggregateWith(this IEnumerable<string> items, string with)
			=> AggregateWith(items, with, string.Empty);

		/// <summary>
		/// puts all items in the list using the given '<paramref name="with"/>' object.
		/// </summary>
		public static string AggregateWith(this IEnumerable<string> items, string with, string emptyValue)
			=> items == null || !items.Any() ? emptyValue : items.Aggregate((s1, s2) => s1 + (with ?? string.Empty) + s2);

		public static IEnumerable<List<TSource>> ChunkBy<TSource>(IEnumerable<TSource> source, int chunkSize)
		{
			// Each pass stacks another Skip on the same source, so a lazy source is enumerated
			// again from the start for every chunk. A chunkSize of zero or less never shrinks the
			// source, so a non-empty source loops forever.
			while (source.Any())
			{
				yield return source.Take(chunkSize).ToList();
				source = source.Skip(chunkSize);
			}
		}

		public static IEnumerable<T> CollectResult<T>(this int count, Func<int, T> action)
		{
			if (action == null || count <= 0)
				yield break;
			for (var i = 0; i < count; i++)
				yield return action(i);
		}

		public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
		{
			var hashSet = new HashSet<TKey>();
			foreach (var item in source)
				if (hashSet.Add(keySelector(item)))
					yield return item;
		}

		public static IEnumerable<int> Take(int count) => Take(0, count);

		public static IEnumerable<int> Take(int start, int count) => Enumerable.Range(start, count);

		public static void RunAction(int count, Action<int> action) => RunAction(0, count, action);

		public static void RunAction(int start, int count, Action<int> action)
		{
			if (action == null)
				return;
			Take(start, count).ForEach(i => action(i));
		}

		/// <summary>
		/// Items from main are streamed as they come; alternative is opened only after main ends
		/// with no items, so it is never enumerated when main has at least one item.
		/// </summary>
		public static IEnumerable<T> OrIfEmpty<T>(this IEnumerable<T> main, IEnumerable<T> alternative)
		{
			var hasMainValues = false;
			
			using (var mainEnumerator = main.GetEnumerator())
			{
				while (mainEnumerator.MoveNext())
				{
					hasMainValues = true;
					yield return mainEnumerator.Current;
				}
			}

			// hasMainValues can only be read once main is fully consumed, which is why the
			// fallback cannot start earlier.
			if (hasMainValues)
				yield break;

			using (var alternativeEnumerator = alternative.GetEnumerator())
			{
				while (alternativeEnumerator.MoveNext())
					yield return alternativeEnumerator.Current;
			}
		}

		/// <summary>
		/// returns a enumerator with one element.
		/// </summary>
		public static IEnumerable<T> AsEnumerable<T>(this T item)
		{
			yield return item;
		}

		public static IEnumerable<T> AsEnumerable<T>(this IList items)
		{
			// The cast is done per item, so an element of another type throws only when it is
			// reached, after the earlier items have been yielded.
			foreach (T o in items)
				yield return o;
		}

		public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
		{
			foreach(var item in source)
				action(item);
		}

		public static void AddRange<T>(this ObservableCollection<T> data, IEnumerable<T> items)
		{
			if(data != null && items != null)
				foreach (var item in items)
					data.Add(item);
		}

		public static void AddRange<T>(this HashSet<T> data, IEnumerable<T> items)
		{
			if (data != null && items != null)
				foreach (var item in items)
					data.Add(item);
		}

		public static void ClearAndAdd<T>(this ObservableCollection<T> data, IEnumerable<T> items)
		{
			// Clear runs before the null check on items, so a null items still leaves data empty.
			data?.Clear();
			if(data != null && items != null)
				foreach (var item in items)
					data.Add(item);
		}

		public static void ClearAndAdd<T>(this ObservableCollection<T> data, T item)
		{
			data?.Clear();
			if (data != null && item != null)
				data.Add(item);
		}

		/// <summary>
		/// Returns the first index in the list at which the given <paramref name="item"/> occurs;  -1 , if the <paramref name="item"/> isn't in the list.
		/// </summary>
		public static int IndexOf<T>(this IEnumerable<T> list, T item)
		{
			// A null item always yields -1, even if the sequence holds null elements.
			if (list == null || item == null)
				return -1;
			var nIndex = 0;
			foreach (var obj in list)
			{
				if (Equals(obj, item))
					return nIndex;
				nIndex++;
			}
			return -1;
		}

		/// <summary>
		/// Returns the first index in the list at which the given <paramref name="predicate"/> returns true;  -1 , if the <paramref name="predicate"/> is false in all cases.
		/// </summary>
		public static int IndexOf<T>(this IEnumerable<T> list, Func<T, bool> predicate)
		{
			if (list == null || predicate == null)
				return -1;
			var nIndex = 0;
			foreach (var obj in list)
			{
				if (predicate(obj))
					return nIndex;
				nIndex++;
			}
			return -1;
		}

		public static T Next<T>(this IEnumerable<T> source, Func<T, bool> predicate)
		{
			var found = false;
			using (var enumerator = source.GetEnumerator())
			{
				// The item right after the first match is returned; a match on the last item, or
				// no match, gives default.
				while (enumerator.MoveNext())
				{
					if (found)
						return enumerator.Current;
					if (predicate(enumerator.Current))
						found = true;
				}
			}
			return default;
		}

		/// <summary>
		/// Equals is called on each element, so a null element throws here.
		/// </summary>
		public static T Next<T>(this IEnumerable<T> source, T pos) => source.Next(i => i.Equals(pos));

		public static T Prev<T>(this IEnumerable<T> source, Func<T, bool> predicate)
		{
			var prev = default(T);
			var found = false;
			using (var enumerator = source.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					// The predicate is never tried on the first element, so a match there gives
					// default. For the sequence A, B, C with a match on C, the result is B.
					if (found && predicate(enumerator.Current))
						return prev;
					prev = enumerator.Current;
					found = true;
				}
			}
			return default;
		}

		/// <summary>
		/// As with Next, a null element throws when Equals is called on it.
		/// </summary>
		public static T Prev<T>(this IEnumerable<T> source, T pos) => source.Prev(i => i.Equals(pos));

		public static IEnumerable<T> GetRangeRevert<T>(this IList<T> list, int upperIndex, int lowerIndex = 0)
		{
			if (list == null)
				yield break;
			// Both bounds are inclusive and yielded from upperIndex down: upperIndex 3 and
			// lowerIndex 1 give list[3], list[2], list[1]. These checks run on the first MoveNext,
			// not when the method is called.
			if (lowerIndex >= list.Count || lowerIndex < 0)
				throw new IndexOutOfRangeException();
			if (upperIndex >= list.Count || upperIndex < lowerIndex)
				throw new IndexOutOfRangeException();
			for (var i = upperIndex; i >= lowerIndex; i--)
				yield return list[i];
		}

		/// <summary>
		/// select the items in the source collection if they are in the type of <typeparamref name="TType"/>.
		/// </summary>
		public static IEnumerable<object> SelectIf<TType, TResult>(this IEnumerable<object> source, Func<TType, TResult> selector)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			return selector != null ? new SelectIfTypeEnumerableIterator<TType, TResult>(source, selector) : throw new ArgumentNullException(nameof(selector));
		}

		/// <summary>
		/// select the items in the source collection if they are in the type of <typeparamref name="TType"/>.
		/// </summary>
		public static IEnumerable<object> SelectIf<TType>(this IEnumerable<object> source, Func<TType, object> selector)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			return selector != null ? new SelectIfTypeEnumerableIterator<TType, object>(source, selector) : throw new ArgumentNullException(nameof(selector));
		}

		/// <summary>
		/// select the items in the source collection if they are in the type of <typeparamref name="TType"/>.
		/// </summary>
		public static IEnumerable<object> SelectIf<TType>(this IEnumerable<object> source, Func<TType, bool> predicate, Func<TType, object> selector)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			// Only selector is checked here; predicate is passed on unchecked.
			return selector != null ? new SelectIfTypeEnumerableIterator<TType, object>(source, predicate, selector) : throw new ArgumentNullException(nameof(selector));
		}

		/// <summary>
		/// filters the items in the source collection if they are in the type of <typeparamref name="TType"/>.
		/// </summary>
		public static IEnumerable<object> WhereIf<TType>(this IEnumerable<object> source, Func<TType, bool> predicate)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			return predicate != null ? new WhereIfTypeEnumerableIterator<TType>(source, predicate) : throw new ArgumentNullException(nameof(predicate));
		}
	}
}
