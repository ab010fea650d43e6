/*
 * Gives HashSet an Each() that returns a struct wrapper over HashSet's own struct enumerator.
 * foreach uses its pattern-based members directly, so no interface box is made, and GetEnumerator
 * just returns a copy of the wrapper.
 */
namespace Tornelia.Stone.Extensions
{
	using System.Collections.Generic;

	public static class HashExtensions
	{
		public struct GCFreeEnumerator<T>
		{
			private HashSet<T>.Enumerator _enumerator;

			public T Current => _enumerator.Current;

			public GCFreeEnumerator(HashSet<T> collection)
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

		public static GCFreeEnumerator<T> Each<T>(this HashSet<T> collection)
		{
			return new GCFreeEnumerator<T>(collection);
		}
	}
}
