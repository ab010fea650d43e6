/*
 * Two more lock-wrapped collections in the manner of ConcurrentList: a queue that can also insert
 * before the first item matching a predicate, and a hash set. Enumeration and CopySet work on
 * copies taken under the lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Tornelia.Stone.Threading
{
	public class ConcurrentQueue<T> : IEnumerable<T>
	{
		private readonly List<T> _items = new List<T>();
		private readonly object _sync = new object();

		public int Count
		{
			get
			{
				lock (_sync)
				{
					return _items.Count;
				}
			}
		}

		public void Enqueue(T item)
		{
			lock (_sync)
			{
				_items.Add(item);
			}
		}

		/// <summary>
		/// Inserts before the first queued item that matches, else at the end.
		/// </summary>
		public void EnqueueBefore(T item, Predicate<T> before)
		{
			lock (_sync)
			{
				int index = _items.FindIndex(before);
				_items.Insert(index < 0 ? _items.Count : index, item);
			}
		}

		public T Dequeue()
		{
			lock (_sync)
			{
				if (_items.Count == 0)
				{
					throw new InvalidOperationException("Queue empty.");
				}
				T item = _items[0];
				_items.RemoveAt(0);
				return item;
			}
		}

		public void Clear()
		{
			lock (_sync)
			{
				_items.Clear();
			}
		}

		public IEnumerator<T> GetEnumerator()
		{
			lock (_sync)
			{
				return _items.ToArray().AsEnumerable().GetEnumerator();
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class ConcurrentHashSet<T>
	{
		private readonly HashSet<T> _set = new HashSet<T>();
		private readonly object _sync = new object();

		public int Count
		{
			get
			{
				lock (_sync)
				{
					return _set.Count;
				}
			}
		}

		public bool Add(T item)
		{
			lock (_sync)
			{
				return _set.Add(item);
			}
		}

		public bool Remove(T item)
		{
			lock (_sync)
			{
				return _set.Remove(item);
			}
		}

		public bool Contains(T item)
		{
			lock (_sync)
			{
				return _set.Contains(item);
			}
		}

		public void Clear()
		{
			lock (_sync)
			{
				_set.Clear();
			}
		}

		public HashSet<T> CopySet()
		{
			lock (_sync)
			{
				return new HashSet<T>(_set);
			}
		}
	}
}
