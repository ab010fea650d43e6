/*
 * Keeps object pools grouped by the type argument used to register them and by name, and hands out
 * and takes back pooled objects through them. Every pool is built with the three delegates given
 * to the constructor. Each operation refuses to work unless all three were supplied. Objects that
 * can't be returned to a registered pool are destroyed through the destroy delegate instead.
 */
using System;
using System.Collections.Generic;
using Tornelia.Stone.Logging;

namespace Tornelia.Stone.PoolingSystem
{
    public class PoolsManager
    {
        /// <summary>
        /// The outer key is typeof(T) as passed by the caller, not the object's runtime type. A
        /// pool registered under one type argument can't be found under another, even a base
        /// interface.
        /// </summary>
        private readonly Dictionary<Type, Dictionary<string, Pool>> _pools;

        private readonly Action<IPoolObject> _setTransform;
        private readonly Action<IPoolObject> _destroyDelegate;
        private readonly Pool.InstantiatePrefab _instantiateDelegate;

        public bool IsInitialized { get; private set; }

        public PoolsManager(Action<IPoolObject> setTransform, Action<IPoolObject> destroyDelegate, Pool.InstantiatePrefab instantiateDelegate)
        {
            _pools = new Dictionary<Type, Dictionary<string, Pool>>();

            _setTransform = setTransform;
            _destroyDelegate = destroyDelegate;
            _instantiateDelegate = instantiateDelegate;

            // False if any delegate is null; nothing sets it again afterwards.
            IsInitialized = _setTransform != null && _destroyDelegate != null && _instantiateDelegate != null;
        }

        public bool InitializePool<T>(string poolName, T prefab, int poolCapacity) where T : IPoolObject
        {
            if (!IsInitialized)
            {
                Log.Error("POOL MANAGER: Can't initialize pool because Pools Manager was not initialized correctly " + typeof(T));
                return false;
            }

            Dictionary<string, Pool> pDict;
            if (!_pools.TryGetValue(typeof(T), out pDict))
            {
                pDict = new Dictionary<string, Pool>();
            }

            if (pDict == null)
            {
                Log.Error("POOL MANAGER: Can't initialize pool because returned pool Dict from _pools are null for type: " + typeof(T));
                return false;
            }

            // A pool with the same type and name is replaced by a new one, and the old Pool is
            // dropped from the dictionary.
            pDict[poolName] = new Pool(_setTransform, poolName, poolCapacity, prefab, _instantiateDelegate, _destroyDelegate);
            _pools[typeof(T)] = pDict;

            // Reports the new pool's own initialization state, which may be false even though the
            // pool was stored.
            return pDict[poolName].IsInitialized;
        }

        public T GetPrefab<T>(string poolName) where T : IPoolObject
        {
            if (!IsInitialized)
            {
                Log.Error("POOL MANAGER: Can't get prefab because pool manager was not initialized correctly ");
                return default(T);
            }

            var pool = GetPool<T>(poolName);
            if (pool == null)
            {
                Log.Error("POOL MANAGER: Can't get objects pool it's need to be registered first, pool type: " + typeof(T));
                return default(T);
            }
            

            var result = pool.Get();
            // A value from the pool that is not a T, including null, gives default(T) and logs an
            // error.
            if(!(result is T))
            {
                Log.Error("POOL MANAGER: returned prefab from pool is not of expected type: " + typeof(T));
                return default(T);
            }

            return (T)result;
        }

        Pool GetPool<T>(string poolName)
        {
            Dictionary<string, Pool> pDict;
            if (!_pools.TryGetValue(typeof(T), out pDict))
            {
                return null;
            }

            Pool pool = null;
            pDict.TryGetValue(poolName, out pool);
            return pool;
        }

        /// <summary>
        /// Counts pools across every type, not the objects pooled in them.
        /// </summary>
        public int GetPoolsCount()
        {
            int count = 0;
            foreach (var kvp in _pools)
            {
                count += kvp.Value.Count;
            }

            return count;
        }

        public bool IsPoolInitialized<T>(string name)
        {
            var tPool = GetPool<T>(name);
            return tPool != null && tPool.IsInitialized;
        }

        /// <summary>
        /// Returns false and destroys obj whenever the manager or the named pool isn't ready;
        /// otherwise returns the pool's own Return result.
        /// </summary>
        public bool ReturnToPool<T>(string name, IPoolObject obj)
        {
            if (!IsInitialized)
            {
                Log.Error("POOL MANAGER: Can't return prefab because pool manager was not initialized correctly, Destroing object (if delegate was provided) instead");
                // Null-conditional here because an uninitialized manager may lack this delegate;
                // in the later branches it is known to be set.
                _destroyDelegate?.Invoke(obj);
                return false;
            }

            if (!IsPoolInitialized<T>(name))
            {
                Log.Error("POOL MANAGER: Can't return prefab because pool was not initialized yet, Destroing object instead", "POOL MANAGER: pool name" + name);
                _destroyDelegate(obj);
                return false;
            }

            Pool pool = GetPool<T>(name);
            if (pool == null)
            {
                Log.Error("POOL MANAGER: Can't return to objects pool it's need to be registered first, pool type: " + typeof(T) + "Destroing instead");
                _destroyDelegate(obj);
                return false;
            }

            return pool.Return(obj);
        }
    }
}
