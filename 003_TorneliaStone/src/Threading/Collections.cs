/*
 * Two lock-wrapped collections, a list and a key-sorted dictionary. Each one guards a private
 * standard collection with its own lock object, so every member runs as one atomic step. Reads
 * hand back counts, single items or freshly copied arrays, never the live collection, so callers
 * never iterate it outside the lock. A sequence of calls is not atomic as a whole, so another
 * thread can change the contents between a Count check and a following Remove.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Tornelia.Stone.Threading
{
	/// <summary> Thread Safe List (offer simple operation and thread safety) </summary>
	/// <typeparam name="T"></typeparam>
	public class ConcurrentList<T>
	{
		/// <summary> Returns true if list if empty. (Thread safety) </summary>
		public bool IsEmpty
		{
			get
			{
				lock (_sync)
				{
					return !_list.Any();
				}
			}
		}

		/// <summary> Returns list count. (Thread safety) </summary>
		public int Count
		{
			get
			{
				lock (_sync)
				{
					return _list.Count;
				}
			}
		}

		private readonly List<T> _list;
		/// <summary>
		/// Dedicated lock object, kept private so outside code cannot take the same lock and stall
		/// every member.
		/// </summary>
		private readonly object _sync = new object();

		public ConcurrentList()
		{
			_list = new List<T>();
		}
		public ConcurrentList(int count)
		{
			_list = new List<T>(count);
		}
		public ConcurrentList(IEnumerable<T> source)
		{
			// The source is copied once here, so later changes to it do not reach this list.
			_list = new List<T>(source);
		}

		/// <summary> Add element to list (Thread safety) </summary>
		public void Add(T item)
		{
			lock (_sync)
			{
				_list.Add(item);
			}
		}

		public void AddRange(IEnumerable<T> collection)
		{
			lock (_sync)
			{
				// The collection is enumerated while the lock is held, so a slow or lazy sequence
				// holds up every other caller until it finishes.
				_list.AddRange(collection);
			}
		}

		/// <summary> Try remove item and returns true or false state of this operation? </summary>
		public bool Remove(T item)
		{
			lock (_sync)
			{
				return _list.Remove(item);
			}
		}


		// Sumary:
		//     Removes all the elements that match the conditions defined by the specified predicate.
		//
		// Parameters:
		//   match:
		//     The System.Predicate`1 delegate that defines the conditions of the elements to remove.
		//
		// Returns:
		//     The number of elements removed from the System.Collections.Generic.List`1.
		//
		// Exceptions:
		//   System.ArgumentNullException:
		//     match is null.
		public int RemoveAll(Predicate<T> match)
		{
			lock (_sync)
			{
				return _list.RemoveAll(match);
			}
		}

		/// <summary> Returns the first element by predicate condition or default (predictate condition must be non-thread-safe) </summary>
		public T FirstOrDefault(Func<T, bool> predictate)
		{
			lock (_sync)
			{
				return _list.FirstOrDefault(predictate);
			}
		}

		/// <summary> Do predictate condition with all elements inside list. (predictate condition must be non-thread-safe) </summary>
		public bool Any(Func<T, bool> predictate)
		{
			lock (_sync)
			{
				return _list.Any(predictate);
			}
		}


		/// <summary> Do predictate condition with all elements inside list. (predictate condition must be non-thread-safe) </summary>
		public bool All(Func<T, bool> predictate)
		{
			lock (_sync)
			{
				return _list.All(predictate);
			}
		}

		/// <summary> Do action for every element inside list. (action must be non-thread-safe) </summary>
		public void Foreach(Action<T> action)
		{
			// The action runs while the lock is held, so other threads calling any member wait
			// until every element has been visited. The same thread may still call back into this
			// list because C# locks are re-entrant.
			lock (_sync)
			{
				foreach (var item in _list)
				{
					action(item);
				}
			}
		}

		 /// <summary> Copies list in the Array and returns in the thread safety manner</summary>
		public T[] ToArray()
		{
			lock (_sync)
			{
				// Returns a snapshot copy that later changes to the list do not affect, so callers
				// can iterate it without holding the lock.
				return _list.ToArray();
			}
		}
	}

	/// <summary>
	/// Concurrent sorted dictionary
	/// All methods are thread safety and item order is sorted by key (in .net 4.0 ConcurrentDictionary do not support items order)
	/// Consider as alternative of ConcurrentDictionary or ConcurrentSortedList from 4.5 .net version
	/// </summary>
	public class ConcurrentSortedDictionary<TKey, TValue>
	{
		/// <summary>
		/// Keys stay ordered by the default comparer of TKey, so GetKeysArray returns them sorted.
		/// </summary>
		private readonly SortedDictionary<TKey, TValue> _dict;
		private readonly object _syncLock = new object();

		public ConcurrentSortedDictionary()
		{
			_dict = new SortedDictionary<TKey, TValue>();
		}

		public TValue this[TKey key]
		{
			get
			{
				lock (_syncLock)
				{
					// Throws KeyNotFoundException for a missing key, so use TryGetValue when the
					// key may be absent.
					return _dict[key];
				}
			}

			set
			{
				lock (_syncLock)
				{
					// The setter inserts or overwrites, unlike Add, which throws on an existing
					// key.
					_dict[key] = value;
				}
			}
		}
        public bool TryGetValue(TKey key, out TValue value)
		{
			lock (_syncLock)
			{
				return _dict.TryGetValue(key, out value);
			}
		}
        
		public TValue GetOrCreate(TKey key, Func<TValue> create)
		{
			// A null factory returns default without storing anything, so the key stays absent.
			if (create == null) { return default(TValue); }

			// create runs inside the lock, so two threads asking for the same missing key get one
			// shared value. A slow factory blocks all other callers meanwhile, and if it throws
			// nothing is stored.
			lock (_syncLock)
			{
				if (_dict.TryGetValue(key, out var value) == false)
				{
					value = create();
					_dict[key] = value;
				}

				return value;
			}
		}

		/// <summary>
		/// Returns dictionary items count
		/// </summary>
		public int Count
		{
			get
			{
				lock (_syncLock)
				{
					return _dict.Count;
				}
			}
		}

		/// <summary>
		/// Returns true if item founded
		/// </summary>
		public bool ContainsKey(TKey item)
		{
			lock (_syncLock)
			{
				return _dict.ContainsKey(item);
			}
		}

		/// <summary>
		/// Add item to collection
		/// </summary>
		public void Add(TKey key, TValue val)
		{
			lock (_syncLock)
			{
				// Throws ArgumentException when the key already exists.
				_dict.Add(key, val);
			}
		}

		/// <summary>
		/// Removes item from the collection
		/// </summary>
		public void Remove(TKey key)
		{
			lock (_syncLock)
			{
				// A missing key is ignored.
				_dict.Remove(key);
			}
		}

		/// <summary>
		/// Clear collection and remove all items
		/// </summary>
		public void Clear()
		{
			lock (_syncLock)
			{
				_dict.Clear();
			}
		}

		/// <summary>
		/// Returns copy of the collection keys
		/// </summary>
		public TKey[] GetKeysArray()
		{
			lock (_syncLock)
			{
				// The key count and the copy happen under one lock, so the array size always
				// matches the keys copied.
				var arr = new TKey[_dict.Keys.Count];
				_dict.Keys.CopyTo(arr, 0);
				return arr;
			}
		}
	}
}
