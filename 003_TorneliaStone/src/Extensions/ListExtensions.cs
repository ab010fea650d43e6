/*
 * Adds Dictionary-style queries, AddUnique and a printer to List. Each wraps List's struct
 * enumerator the same way the other extension classes do, while Count, All and Any index by
 * position.
 */
namespace Tornelia.Stone.Extensions
{
	using System.Collections.Generic;
	using System.Text;
	using System;

	public static class ListExtensions
	{
		/// <summary>
		/// The list's version check still applies, so changing the list during a foreach over
		/// Each() throws.
		/// </summary>
		public struct GCFreeEnumerator<T>
		{
			private List<T>.Enumerator _enumerator;

			public T Current => _enumerator.Current;

			public GCFreeEnumerator(List<T> collection)
			{
				_enumerator = collection.GetEnumerator();
			}

			public GCFreeEnumerator<T> GetEnumerator()
			{
				return this;
			}

			public bool MoveNext()
			{
				return _enumerator.MoveNext();
			}
		}

		public static GCFreeEnumerator<T> Each<T>(this List<T> collection)
		{
			return new GCFreeEnumerator<T>(collection);
		}

		/// <summary>
		/// A null predicate gives 0.
		/// </summary>
		public static int Count<T>(this List<T> collection, Predicate<T> predicate)
		{
			if (predicate == null)
			{
				return 0;
			}

			int result = 0;

			for (int i = 0; i < collection.Count; ++i)
			{
				if (predicate(collection[i]))
				{
					++result;
				}
			}

			return result;
		}

		/// <summary>
		/// A null predicate gives false, and an empty list gives true; the loop stops at the first
		/// item that fails.
		/// </summary>
		public static bool All<T>(this List<T> collection, Predicate<T> predicate)
		{
			if (predicate == null)
			{
				return false;
			}

			for (int i = 0; i < collection.Count; ++i)
			{
				if (!predicate(collection[i]))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// A null predicate or an empty list gives false.
		/// </summary>
		public static bool Any<T>(this List<T> collection, Predicate<T> predicate)
		{
			if (predicate == null)
			{
				return false;
			}

			for (int i = 0; i < collection.Count; ++i)
			{
				if (predicate(collection[i]))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Returns collection[0], or default(T) when the list is empty.
		/// </summary>
		public static T FirstOrDefault<T>(this List<T> collection)
		{
			if (collection.Count > 0)
			{
				return collection[0];
			}

			return default(T);
		}

		/// <summary>
		/// foreach over a List uses its struct enumerator, so no box is made here either.
		/// </summary>
		public static T FirstOrDefault<T>(this List<T> collection, Predicate<T> predicate)
		{
			foreach (var item in collection)
			{
				if (predicate(item))
				{
					return item;
				}
			}

			return default(T);
		}

		/// <summary>
		/// Contains scans linearly with the default equality comparer, so each call costs O(n).
		/// Returning the same list allows chaining, e.g. list.AddUnique(a).AddUnique(b).
		/// </summary>
		public static List<T> AddUnique<T>(this List<T> collection, T value)
		{
			if (!collection.Contains(value))
			{
				collection.Add(value);
			}

			return collection;
		}

		/// <summary>
		/// The parameter named predicate is the list itself. [1, 2, 3] gives "[ 1, 2, 3 ]": the
		/// loop writes every item but the last with ", " after it, then writes the last alone. A
		/// null element appends nothing, so [null, 2] gives "[ , 2 ]".
		/// </summary>
		public static string ToStringFull<T>(this List<T> predicate)
		{
			if (predicate == null)
			{
				return "null";
			}

			if (predicate.Count <= 0)
			{
				return "[]";
			}

			var builder = new StringBuilder();
			builder.Append("[ ");
			for (int i = 0; i < predicate.Count - 1; ++i)
			{
				builder.Append(predicate[i]);
				builder.Append(", ");
			}

			builder.Append(predicate[predicate.Count - 1]);
			builder.Append(" ]");
			return builder.ToString();
		}
	}
}
