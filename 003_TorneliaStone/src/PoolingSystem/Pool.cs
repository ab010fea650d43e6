/*
 * Pre-creates a fixed number of objects from a prefab through caller-supplied delegates and hands
 * them out and takes them back. Get draws from the free set and only instantiates when it is
 * empty. Return puts pre-created objects back into the free set and destroys any object that was
 * not pre-created. Construction validates the delegates first, and IsInitialized reports whether
 * every pre-created object was made and registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tornelia.Stone.Logging;

namespace Tornelia.Stone.PoolingSystem
{
	public class Pool
	{
		/// <summary>
		/// Produces one new instance from the given prefab; the pool never clones objects itself.
		/// </summary>
		public delegate IPoolObject InstantiatePrefab(IPoolObject preafab);

		private readonly string _poolName;
		private readonly int _poolObjectsCount;
		private readonly IPoolObject _prefab;
		private readonly HashSet<IPoolObject> _freeObjects;
		/// <summary>
		/// Holds only the objects made during initialization, keyed by GetInstanceID; Return uses
		/// it to tell pooled objects from extra ones.
		/// </summary>
		private readonly Dictionary<int, IPoolObject> _preparedObjects;
		private readonly Action<IPoolObject> _setTransform;
		private readonly Action<IPoolObject> _destroyDelegate;
		private readonly InstantiatePrefab _instantiateDelegate;

		/// <summary>
		/// Counts live instantiated objects, both free and handed out. It rises on every
		/// Instantiate and falls on every Destroy.
		/// </summary>
		private int _currentAmountInUse = 0;

		public bool IsInitialized { get; }

		public Pool(Action<IPoolObject> setParentAction, string poolName, int poolObjectsCount,
			IPoolObject prefab, InstantiatePrefab instantiateDelegate, Action<IPoolObject> destroyDelegate)
		{
			// Each failed check returns before any field is assigned, so IsInitialized stays false
			// and the collections stay null.
			if (setParentAction == null)
			{
				LogError("Set parent delegate is null");
				IsInitialized = false;
				return;
			}
			if (prefab == null)
			{
				LogError("Prefab given to pool is null");
				IsInitialized = false;
				return;
			}
			if (instantiateDelegate == null)
			{
				LogError("Instantiate delegate is null");
				IsInitialized = false;
				return;
			}
			if (destroyDelegate == null)
			{
				LogError("Destroy delegate is null");
				IsInitialized = false;
				return;
			}

			_poolName = poolName;
			_setTransform = setParentAction;
			_poolObjectsCount = poolObjectsCount;
			_prefab = prefab;
			_preparedObjects = new Dictionary<int, IPoolObject>();
			_freeObjects = new HashSet<IPoolObject>();
			_destroyDelegate = destroyDelegate;
			_instantiateDelegate = instantiateDelegate;

			IsInitialized = InitializePool();
		}

		private bool InitializePool()
		{
			Log("initializing pool system");
			for (int i = 0, count = _poolObjectsCount; i < count; i++)
			{
				var instance = Instantiate();
				if (instance == null)
				{
					LogError("Pool wrongly initialized, object after instantiate is null");
					return false;
				}
				var instanceId = instance.GetInstanceID();
				// The add fails only when the delegate returns an object equal to one already in
				// the set; that duplicate is destroyed and initialization stops.
				if (!_freeObjects.Add(instance))
				{
					LogError("Pool wrongly initialized, object can't be added to _freeObjects pool");
					_destroyDelegate.Invoke(instance);
					return false;
				}

				_preparedObjects[instanceId] = instance;
			}

			return true;
		}

		private void Destroy(IPoolObject obj)
		{
			_destroyDelegate(obj);
			_currentAmountInUse--;
		}

		private void Log(string log)
		{
			Logging.Log.Info($"!- POOL ({_poolName}):\r\n{log}");
		}

		private void LogError(string log)
		{
			Logging.Log.Error($"!- POOL ({_poolName}):\r\n{log}");
		}

		private IPoolObject Instantiate()
		{
			var instance = _instantiateDelegate(_prefab);
			if (instance == null)
			{
				LogError("Instantioned object is null");
				return null;
			}
			_setTransform(instance);
			_currentAmountInUse++;
			return instance;
		}

		public IPoolObject Get()
		{
			// With no free objects a fresh instance is returned; it is not in _preparedObjects, so
			// returning it later destroys it. OnTakenFromPool is not called on this path.
			if (_freeObjects.Count <= 0)
			{
				return Instantiate();
			}
			var instance = _freeObjects.First();
			_freeObjects.Remove(instance);
			instance.OnTakenFromPool();
			return instance;
		}

		public bool Return(IPoolObject obj)
		{
			if (obj == null)
			{
				LogError("Cannot return null object");
				return false;
			}
			int id = obj.GetInstanceID();
			IPoolObject foundInstance;
			// The lookup goes by instance id, so an object counts as pooled only if initialization
			// created it.
			_preparedObjects.TryGetValue(id, out foundInstance);
			if (foundInstance == null)
			{
				Log("Didn't find object by instance id in pool. DESTROING, it can be additional object");
				Destroy(obj);
				return true;
			}

			// The object is reset and reparented before the duplicate check, so a double return
			// still runs both steps and then returns false.
			foundInstance.OnReturnedToPool();
			_setTransform(foundInstance);
			if (!_freeObjects.Add(foundInstance))
			{
				LogError("Object was already in pool of free objects!");
				return false;
			}
			return true;
		}

		public int FreeObjectsCount()
		{
			return _freeObjects.Count;
		}

		public int WholeCount()
		{
			return _currentAmountInUse;
		}
	}
}
