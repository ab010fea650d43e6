/*
 * Typed persistent settings that read and write through a StoredSettings store and keep a
 * per-setting cache. A cached value is used only while its timestamp is newer than the store's
 * ModifiedTimestamp, so any change to the store makes every setting reread on its next Get. Set,
 * Modify and Delete run under a per-instance lock and clear the cache first. Optional hooks run
 * around Get and Set, and BeforeSet can replace the value being written.
 */
using System;
using Zenject;

namespace Tornelia.Stone.Utils
{
    [Serializable]
    public class Setting : ISetting, IEquatable<Setting>
    {
        public readonly string Key;
        public readonly Type Type;

        public Setting(string key, Type type)
        {
            Key = key;
            Type = type;
        }

        public bool Equals(Setting other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return string.Equals(Key, other.Key);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The runtime types must match exactly, so a Setting<int> and a Setting<string> with
            // the same key are unequal here; Equals(Setting) above does not check this.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Key.Equals(((Setting)obj).Key);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Mixes the key and type hashes with a 397 multiplier; unchecked lets the product
                // wrap instead of throwing.
                return ((Key != null ? Key.GetHashCode() : 0) * 397) ^ (Type != null ? Type.GetHashCode() : 0);
            }
        }
    }

    [Serializable]
    public class Setting<T> : Setting, ISetting<T>
    {
        private T _defaultValue;
        /// <summary>
        /// False only for the key-only constructors; it decides which store Get overload is used.
        /// </summary>
        private bool _defaultGiven;

        /// <summary>
        /// These runtime fields are excluded from serialization, so only the key, type and default
        /// go with a serialized setting.
        /// </summary>
        [NonSerialized] private readonly StoredSettings _settings;
        [NonSerialized] private T _cached;
        [NonSerialized] private bool _hasCachedValue;
        [NonSerialized] private double _cachedTimestamp;

        [NonSerialized] public Action BeforeGet;
        [NonSerialized] public Func<T, T> BeforeSet;

        [NonSerialized] public Action<T> AfterGet;

        [NonSerialized] public Action<T> AfterSet;

        /// <summary>
        /// Monitor locks are reentrant, which Set and Modify rely on when they call Get and Set
        /// while holding this lock.
        /// </summary>
        private readonly object _sync = new object();

        public Setting(StoredSettings settings, string key) : this(settings, key, default(T))
        {
            // Chains through the default-value constructor, then clears the flag, so the store is
            // asked without a default.
            _defaultGiven = false;
        }

        public Setting(StoredSettings settings, string key, T defaultValue) : base(key, typeof(T))
        {
            _defaultValue = defaultValue;
            _defaultGiven = true;
            _settings = settings;
        }

        /// <summary>
        /// Uses StoredSettings.Default as the store.
        /// </summary>
        public Setting(string key) : this(StoredSettings.Default, key)
        {
        }

        public Setting(string key, T defaultValue) : this(StoredSettings.Default, key, defaultValue)
        {
        }

        public virtual T Get()
        {
            lock (_sync)
            {
                BeforeGet?.Invoke();

                T value;
                // Strictly newer: a cache stamped at the same instant as the store's last
                // modification is read again.
                if (_hasCachedValue && _cachedTimestamp > _settings.ModifiedTimestamp)
                    value = _cached;
                else
                {
                    value = GetValue();
                    SetCached(value);
                }

                AfterGet?.Invoke(value);
                return value;
            }
        }

        public virtual bool Set(T value)
        {
            lock (_sync)
            {
                // Clearing first makes the Get below read the stored value instead of the cache.
                ResetCached();

                if (BeforeSet != null)
                    value = BeforeSet(value);

                var oldValue = Get();
                var type = oldValue?.GetType();

                // Primitives, strings and enums equal to the stored value skip the write and
                // AfterSet but still report success. Other types, and a null old value, are always
                // written.
                if (type != null && (type.IsPrimitive || type == typeof(string) || type.IsEnum) &&
                    oldValue.Equals(value))
                    return true;

                // On a refused write the method returns false, and the cache holds the old value
                // read by Get above.
                if (!_settings.Set(this, value))
                    return false;

                // Caches the written value so Get can return it without reading the store until
                // the store changes again.
                SetCached(value);

                AfterSet?.Invoke(value);
                return true;
            }
        }

        public virtual void Modify(Func<T, T> execute)
        {
            lock (_sync)
            {
                ResetCached();

                // Runs read-modify-write under one lock. The result goes through Set, so BeforeSet
                // and the unchanged-value shortcut still apply, and Set's result is discarded.
                var oldValue = Get();
                var newValue = execute(oldValue);
                Set(newValue);
            }
        }

        public virtual void Delete()
        {
            lock (_sync)
            {
                ResetCached();
                _settings.Delete(this);
            }
        }

        public virtual bool Exists()
        {
            // Not locked, and does not touch the cache.
            return _settings.Contains(this);
        }


        public virtual void StoreImmediately()
        {
            _settings.Store();
        }

        public void OverrideDefault(T value)
        {
            // Does not clear the cache, so a value cached before this call is returned until the
            // store changes or the setting is written.
            _defaultValue = value;
            _defaultGiven = true;
        }

        private void SetCached(T cached)
        {
            // The stamp is compared with the store's ModifiedTimestamp on every Get.
            _cachedTimestamp = Time.SecondsSinceStartup;
            _cached = cached;
            _hasCachedValue = true;
        }

        private void ResetCached()
        {
            _hasCachedValue = false;
            _cached = default(T);
            _cachedTimestamp = 0;
        }

        private T GetValue()
        {
            // With no default given, the store's default-less Get is used.
            return !_defaultGiven ? _settings.Get<T>(this) : _settings.Get(this, _defaultValue);
        }
    }
}
