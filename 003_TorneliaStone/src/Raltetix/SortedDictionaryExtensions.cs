/*
 * Lets foreach walk a SortedDictionary through a struct wrapper, bound by pattern to
 * GetEnumerator, MoveNext and Current, so it needs no interfaces. GetEnumerator returns a copy of
 * itself made before any MoveNext, so iteration starts at the beginning.
 */
using System.Collections.Generic;

namespace Raltetix
{
	public static class SortedDictionaryExtensions
	{
		public static GCFreeEnumerator<TKey, TValue> Each<TKey, TValue>(this SortedDictionary<TKey, TValue> collection)
		{
			return new GCFreeEnumerator<TKey, TValue>(collection);
		}
		
		public struct GCFreeEnumerator<TKey, TValue>
		{
			SortedDictionary<TKey, TValue>.Enumerator _enumerator;
			
			public KeyValuePair<TKey, TValue> Current => _enumerator.Current;
			
			public GCFreeEnumerator(SortedDictionary<TKey, TValue> collection)
			{
				_enumerator = collection.GetEnumerator();
			}

			public GCFreeEnumerator<TKey, TValue> GetEnumerator()
			{
				return this;
			}
			
			public bool MoveNext()
			{
				return _enumerator.MoveNext();
			}
		}
	}
}
