/*
 * Gives Queue an Each() returning a struct wrapper over Queue's struct enumerator, usable in
 * foreach without boxing; GetEnumerator returns a copy of the wrapper.
 */
namespace Tornelia.Stone.Extensions
{
	using System.Collections.Generic;

	public static class QueueExtensions
	{
		public struct GCFreeEnumerator<T>
		{
			private Queue<T>.Enumerator _enumerator;

			public T Current => _enumerator.Current;

			public GCFreeEnumerator(Queue<T> collection)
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

		public static GCFreeEnumerator<T> Each<T>(this Queue<T> collection)
		{
			return new GCFreeEnumerator<T>(collection);
		}
	}
}
