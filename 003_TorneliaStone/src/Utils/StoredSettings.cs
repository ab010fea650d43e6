/*
 * The store behind Setting<T>: values kept by Setting.Key. A persistent store writes its values
 * with BinaryFormatter to a file named after it under FileStorage.Default's persistent data path
 * on Store(), and a store made later under the same name reads that file back. A store made to
 * store on change does so after every Set and Delete. Every change moves ModifiedTimestamp to the
 * current time, which tells each Setting<T> that its cached value is stale.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Tornelia.Stone.Resources;

namespace Tornelia.Stone.Utils
{
    public class StoredSettings
    {
        private const string FILE_POSTFIX = ".settings";

        /// <summary>
        /// Made on the first read of Default, persistent and not storing on change, so its changes
        /// reach the file only when Store() is called.
        /// </summary>
        private static StoredSettings _default;

        private readonly string _fileName;
        private readonly bool _persistent;
        private readonly bool _storeOnChange;
        private readonly Dictionary<string, object> _values;
        private readonly object _sync = new object();

        public static StoredSettings Default
        {
            get { return _default ?? (_default = Custom("default", true, false)); }
        }

        public double ModifiedTimestamp { get; private set; }

        private StoredSettings(string name, bool persistent, bool storeOnChange)
        {
            _fileName = name + FILE_POSTFIX;
            _persistent = persistent;
            _storeOnChange = storeOnChange;
            // Load needs _fileName and _persistent set first; a non-persistent store, a null
            // FileStorage.Default or a missing file all start from an empty dictionary.
            _values = Load() ?? new Dictionary<string, object>();
            ModifiedTimestamp = Time.SecondsSinceStartup;
        }

        public static StoredSettings Custom(string name, bool persistent, bool storeOnChange)
        {
            return new StoredSettings(name, persistent, storeOnChange);
        }

        public T Get<T>(Setting setting)
        {
            return Get(setting, default(T));
        }

        public T Get<T>(Setting setting, T defaultValue)
        {
            lock (_sync)
            {
                object value;
                // A missing key or a value that is not a T gives defaultValue; a stored null is
                // not a T either, and a boxed int 5 read as Get<long> gives defaultValue too.
                return _values.TryGetValue(setting.Key, out value) && value is T ? (T)value : defaultValue;
            }
        }

        public bool Set<T>(Setting setting, T value)
        {
            lock (_sync)
            {
                _values[setting.Key] = value;
                ModifiedTimestamp = Time.SecondsSinceStartup;
            }
            // True without writing when store-on-change is off; otherwise the result of Store(),
            // which runs outside the lock and takes it again itself.
            return !_storeOnChange || Store();
        }

        public void Delete(Setting setting)
        {
            lock (_sync)
            {
                _values.Remove(setting.Key);
                ModifiedTimestamp = Time.SecondsSinceStartup;
            }
            if (_storeOnChange)
            {
                // The Store() result is dropped here; deleting an absent key still moves
                // ModifiedTimestamp and rewrites the file.
                Store();
            }
        }

        public bool Contains(Setting setting)
        {
            lock (_sync)
            {
                return _values.ContainsKey(setting.Key);
            }
        }

        public bool Store()
        {
            // True here means nothing needed writing, not that a file was written.
            if (!_persistent || FileStorage.Default == null)
            {
                return true;
            }
            var stream = new MemoryStream();
            lock (_sync)
            {
                // Serializing under the lock keeps a concurrent Set or Delete from changing the
                // dictionary mid-write; saving happens after the lock is released.
                new BinaryFormatter().Serialize(stream, _values);
            }
            // GetBuffer returns the stream's whole backing array, which can be longer than what
            // was written, so the length passed is stream.Length.
            return FileStorage.Default.SaveFile(_fileName, stream.GetBuffer(), 0, (int)stream.Length, null, false, false);
        }

        public void Clear()
        {
            lock (_sync)
            {
                _values.Clear();
                ModifiedTimestamp = Time.SecondsSinceStartup;
            }
            // The file is removed rather than written empty, whatever store-on-change is, so a
            // store made later under the same name loads nothing.
            if (_persistent && FileStorage.Default != null)
            {
                FileStorage.Default.RemoveFile(_fileName);
            }
        }

        private Dictionary<string, object> Load()
        {
            byte[] stored = _persistent ? FileStorage.Default?.LoadFile(_fileName, false, false) : null;
            if (stored == null)
            {
                return null;
            }
            // A file whose contents do not deserialize to this dictionary type makes Deserialize
            // or the cast throw, and with it the constructor.
            return (Dictionary<string, object>)new BinaryFormatter().Deserialize(new MemoryStream(stored));
        }
    }
}
