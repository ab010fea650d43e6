/*
 * Adds queries and a printer to Dictionary that walk it through a struct wrapper over Dictionary's
 * own struct enumerator instead of through IEnumerable. Each returns the wrapper for use in
 * foreach. Count, All, Any, FirstOrDefault and ToStringFull each build a fresh wrapper and step it
 * with MoveNext and Current, so each call walks the dictionary at most once, in its enumeration
 * order, and no state is shared between calls.
 */
namespace Tornelia.Stone.Extensions
{
	using System;
	using System.Collections.Generic;
	using System.Text;

	public static class DictionaryExtensions
	{
		/// <summary>
		/// Since it exposes GetEnumerator, MoveNext and Current by pattern, foreach uses this
		/// struct directly and no IEnumerator interface box is created.
		/// </summary>
		public struct GCFreeEnumerator<TKey, TValue>
		{
			/// <summary>
			/// Not readonly, so MoveNext advances this stored enumerator; a readonly struct field
			/// would make each call work on a copy and never move forward.
			/// </summary>
			private Dictionary<TKey, TValue>.Enumerator _enumerator;

			public KeyValuePair<TKey, TValue> Current => _enumerator.Current;

			public GCFreeEnumerator(Dictionary<TKey, TValue> collection)
			{
				_enumerator = collection.GetEnumerator();
			}

			/// <summary>
			/// Returns a copy of itself so Each() can sit in a foreach; a wrapper fresh from the
			/// constructor is positioned before the first pair.
			/// </summary>
			public GCFreeEnumerator<TKey, TValue> GetEnumerator()
			{
				return this;
			}

			public bool MoveNext()
			{
				return _enumerator.MoveNext();
			}
		}

		public static GCFreeEnumerator<TKey, TValue> Each<TKey, TValue>(this Dictionary<TKey, TValue> collection)
		{
			return new GCFreeEnumerator<TKey, TValue>(collection);
		}

		/// <summary>
		/// A null predicate counts as zero matches instead of throwing.
		/// </summary>
		public static int Count<TKey, TValue>(this Dictionary<TKey, TValue> collection, Predicate<KeyValuePair<TKey, TValue>> predicate)
		{
			if (predicate == null)
			{
				return 0;
			}

			int result = 0;

			var enumerator = new GCFreeEnumerator<TKey, TValue>(collection);
			while (enumerator.MoveNext())
			{
				var item = enumerator.Current;
				if (predicate(item))
				{
					++result;
				}
			}

			return result;
		}

		/// <summary>
		/// A null predicate gives false; an empty dictionary gives true because no pair fails. The
		/// walk stops at the first failing pair.
		/// </summary>
		public static bool All<TKey, TValue>(this Dictionary<TKey, TValue> collection, Predicate<KeyValuePair<TKey, TValue>> predicate)
		{
			if (predicate == null)
			{
				return false;
			}

			var enumerator = new GCFreeEnumerator<TKey, TValue>(collection);
			while (enumerator.MoveNext())
			{
				var item = enumerator.Current;
				if (!predicate(item))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// A null predicate or an empty dictionary gives false; the walk returns at the first
		/// match.
		/// </summary>
		public static bool Any<TKey, TValue>(this Dictionary<TKey, TValue> collection, Predicate<KeyValuePair<TKey, TValue>> predicate)
		{
			if (predicate == null)
			{
				return false;
			}

			var enumerator = new GCFreeEnumerator<TKey, TValue>(collection);
			while (enumerator.MoveNext())
			{
				var item = enumerator.Current;
				if (predicate(item))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// On an empty dictionary it returns default(KeyValuePair), which cannot be told apart from
		/// a real pair holding a default key and value.
		/// </summary>
		public static KeyValuePair<TKey, TValue> FirstOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> collection)
		{
			var enumerator = new GCFreeEnumerator<TKey, TValue>(collection);
			return enumerator.MoveNext() ? enumerator.Current : default(KeyValuePair<TKey, TValue>);
		}

		/// <summary>
		/// Returns the first matching pair in enumeration order, or the default pair if none
		/// matches.
		/// </summary>
		public static KeyValuePair<TKey, TValue> FirstOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> collection,
			Predicate<KeyValuePair<TKey, TValue>> predicate)
		{
			var enumerator = new GCFreeEnumerator<TKey, TValue>(collection);
			while (enumerator.MoveNext())
			{
				var item = enumerator.Current;
				if (predicate(item))
				{
					return item;
				}
			}

			return default(KeyValuePair<TKey, TValue>);
		}

		/// <summary>
		/// {1:"a", 2:"b"} becomes "{ 1=a, 2=b }" in enumeration order; null gives "null" and an
		/// empty dictionary gives "{}".
		/// </summary>
		public static string ToStringFull<TKey, TValue>(this Dictionary<TKey, TValue> collection)
		{
			if (collection == null)
			{
				return "null";
			}

			if (collection.Count <= 0)
			{
				return "{}";
			}

			var builder = new StringBuilder();
			builder.Append("{ ");
			var enumerator = new GCFreeEnumerator<TKey, TValue>(collection);
			while (enumerator.MoveNext())
			{
				builder.Append(enumerator.Current.Key);
				builder.Append("=");
				builder.Append(enumerator.Current.Value);
				builder.Append(", ");
			}

			// Drops the trailing ", " after the last pair; the empty case has already returned, so
			// at least one separator is there to remove.
			builder.Remove(builder.Length - 2, 2);
			builder.Append(" }");
			return builder.ToString();
		}
	}
}
