/*
 * Reads, writes, moves and deletes files under one persistent data root, resolving relative paths
 * against that root through an abstracted file system. Writes and whole-file text or byte reads
 * are retried with short backoff. Save failures are throttled and then reported either as a
 * disk-full event or as an error. Saved files can get a .qlmeta JSON sidecar holding a timestamp
 * and an optional ttl; loading refreshes that timestamp, and RemoveOldFiles deletes files whose
 * sidecar has expired. An optional in-memory set of absolute paths can replace disk existence
 * checks; writes, moves and deletes keep it in step, and turning it on rebuilds it by walking the
 * root.
 */
namespace Tornelia.Stone.Resources
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Abstractions;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using Tornelia.Stone.Extensions;
    using Tornelia.Stone.Threading;
    using Tornelia.Stone.Utils;
    using Tornelia.Stone.Resources.Internal;
    using Tornelia.Stone.Logging;

    public class FileStorage : IFileStorage
    {
        /// <summary>
        /// Absolute paths of known files. The exists checks consult this set instead of the disk
        /// only while UseFileListCache is on.
        /// </summary>
        private readonly ConcurrentHashSet<string> _storedFiles = new ConcurrentHashSet<string>();
        private const string META_POSTFIX = ".qlmeta";
        private const string META_TIMESTAMP = "ts";
        public const string META_TTL = "ttl";
        /// <summary>
        /// Default time to live of 604,800 seconds (seven days), used when a sidecar has no ttl
        /// entry.
        /// </summary>
        private const int FILE_TTL_SEC = 7 * 24 * 60 * 60;

        /// <summary>
        /// Seconds that must pass between two reported save failures; see CheckException.
        /// </summary>
        private const double LOG_INTERVAL = 2.0;

        /// <summary>
        /// Total attempts, the first try included, that TryToPerformIOOperation makes before
        /// rethrowing.
        /// </summary>
        private const int IO_OPERATION_MAX_TRIES = 5;

        /// <summary>
        /// Assigned by Initialize or directly through the setter.
        /// </summary>
        public static FileStorage Default { get; set; }

        private readonly IConcurrentFilesManager _filesManager;

        private readonly string _persistentDataPath;
        private readonly IFileSystem _fileSystem;

        private ITimestampGenerator _timestamper;

        private ISharedObjects _sharedObjects;

        public bool LogEnabled { get; set; }

        private bool _useFileListCache;

        /// <summary>
        /// Turning the cache on clears the set and rebuilds it from disk. Turning it off leaves the
        /// set as it was, but the exists checks stop reading it.
        /// </summary>
        public bool UseFileListCache { get { return _useFileListCache; } set { _useFileListCache = value; CacheFilePaths(); } }

        public string PersistentDataPath { get { return _persistentDataPath; } }

        /// <summary>
        /// Starts with an empty handler so CheckException can raise the event without a null check.
        /// </summary>
        public event EventHandler<DiskFullEventArgs> OnDiskFullEvent = (e, f) => { };
        /// <summary>
        /// Starts at minus LOG_INTERVAL so the first save failure passes the throttle once
        /// Time.SecondsSinceStartup is above zero.
        /// </summary>
        private double _lastDebugTime = - LOG_INTERVAL;

        public FileStorage(IConcurrentFilesManager filesManager, IFileSystem fileSystem, ITimestampGenerator timestamper, ISharedObjects shared, string persistentDataPath)
        {
            _filesManager = filesManager;
            _fileSystem = fileSystem;
            _timestamper = timestamper;
            _sharedObjects = shared;
            _persistentDataPath = persistentDataPath;

            // The cache flag is still false here, so this returns without walking the disk. The
            // set is built only when UseFileListCache is later set to true.
            CacheFilePaths();
        }

        public static void Initialize(string persistendDataPath)
        {
            var fileSystem = new FileSystem();
            // No shared objects are given, so errors go to Log.Error until SetSharedObjects is
            // called.
            FileStorage.Default = new FileStorage(new ConcurrentFilesManager(fileSystem), fileSystem, new TimestampGeneratorMock(), null, persistendDataPath);
        }

        public void SetSharedObjects(ISharedObjects sharedObjects)
        {
            _sharedObjects = sharedObjects;
        }

        public void SetTimestamper(ITimestampGenerator timestamper)
        {
            _timestamper = timestamper;
        }

        #region File storage administration

        public bool SaveFile(string path, string content, Dictionary<string, object> metaInfo = null, bool gameReloadOnError = true, bool useMetaFile = true)
        {
            bool saved = SaveSingleFile(path, content, gameReloadOnError);
            if (saved && useMetaFile)
            {
                // The sidecar is written only after the content saves, and a failure writing it
                // does not change the returned value.
                CreateMetaFile(path, metaInfo, gameReloadOnError);
            }
            return saved;
        }

        public bool SaveFile(string path, byte[] data, int offset, int length, Dictionary<string, object> metaInfo = null, bool gameReloadOnError = true, bool useMetaFile = true)
        {
            bool saved = SaveSingleFile(path, data, offset, length, gameReloadOnError);
            if (saved && useMetaFile)
            {
                CreateMetaFile(path, metaInfo, gameReloadOnError);
            }
            return saved;
        }

        /// <summary>
        /// Description parts are joined with no separator. With reloadOnError set and shared
        /// objects present, the error goes to OnInternalError instead of the log.
        /// </summary>
        private void LogError(bool reloadOnError, string title, params object[] description)
        {
            StringBuilder strBuilder = new StringBuilder();
            for (int i = 0; i < description.Length; ++i)
            {
                strBuilder.Append(description[i]);
            }
            string descriptionStr = strBuilder.ToString();
            if (reloadOnError && _sharedObjects != null)
            {
                _sharedObjects.OnInternalError(title, descriptionStr);
            }
            else
            {
                Log.Error(title, descriptionStr);
            }
        }

        /// <summary>
        /// The save runs inside a Future, and the call resolves to the whole-array extension in
        /// FileStorageExtensions. Write failures are handled inside SaveSingleFile, so this catch
        /// sees exceptions from steps outside its try, such as creating the directory. Without
        /// onException those exceptions are rethrown into the Future.
        /// </summary>
        public void SaveFileAsync(string path, byte[] data, Dictionary<string, object> metaInfo = null, Action onFinished = null, bool gameReloadOnError = true, bool useMetaFile = true, Action<Exception> onException = null)
        {
            Future<int> saveFileOperation = new Future<int>();
            saveFileOperation.Process(() =>
            {
                try
                {
                    this.SaveFile(path, data, metaInfo, gameReloadOnError, useMetaFile);
                }
                catch (Exception ex)
                {
                    if (onException == null)
                    {
                        throw;
                    }
                    onException(ex);
                }
                return 0;
            });
            if (onFinished != null)
            {
                saveFileOperation.OnComplete((result) => onFinished());
            }
        }

        /// <summary>
        /// Same flow as the byte overload but resolving to the string SaveFile, where an empty
        /// string saves nothing.
        /// </summary>
        public void SaveFileAsync(string path, string data, Dictionary<string, object> metaInfo = null, Action onFinished = null, bool gameReloadOnError = true, bool useMetaFile = true, Action<Exception> onException = null)
        {
            Future<int> saveFileOperation = new Future<int>();
            saveFileOperation.Process(() =>
            {
                try
                {
                    this.SaveFile(path, data, metaInfo, gameReloadOnError, useMetaFile);
                }
                catch (Exception ex)
                {
                    if (onException == null)
                    {
                        throw;
                    }
                    onException(ex);
                }
                return 0;
            });
            if (onFinished != null)
            {
                saveFileOperation.OnComplete((result) => onFinished());
            }
        }



        public string LoadText(string path, bool gameReloadOnError = true, bool useMetaFile = true)
        {
            return LoadFileInternal(_filesManager.ReadAllText, path, gameReloadOnError, useMetaFile);
        }

        public byte[] LoadFile(string path, bool gameReloadOnError = true, bool useMetaFile = true)
        {
            return LoadFileInternal(_filesManager.ReadAllBytes, path, gameReloadOnError, useMetaFile);
        }

        /// <summary>
        /// Returns default(T) for a null or empty path, a missing file, or a read that fails every
        /// retry. A failed read also drops the path from the cache and is reported through
        /// LogError.
        /// </summary>
        private T LoadFileInternal<T>(Func<string, T> loadMethod, string path, bool gameReloadOnError = true, bool useMetaFile = true)
        {
            if (string.IsNullOrEmpty(path))
            {
                return default(T);
            }
            string absPath = GetAbsolutePath(path);
            if (!FileExistsAbsolutePath(absPath))
            {
                return default(T);
            }
            T loaded = default(T);
            try
            {
                loaded = default(T);
                TryToPerformIOOperation(() =>
                {
                    loaded = loadMethod(absPath);
                });
            }
            catch (Exception ex)
            {
                loaded = default(T);
                if (UseFileListCache)
                {
                    _storedFiles.Remove(absPath);
                }
                LogError(gameReloadOnError, "file storage: cannot read file", "path: ", path, "\nexception: ", ex);
            }

            // For the reference types used here default is null, so any non-null result refreshes
            // the sidecar timestamp, creating a sidecar if none existed, which keeps files in use
            // from expiring.
            if (loaded != null && !loaded.Equals(default(T)) && useMetaFile)
            {
                UpdateMeta(path, null, gameReloadOnError);
            }

            return loaded;
        }

        public int GetCachedFilesCount()
        {
            return _storedFiles.Count;
        }

        /// <summary>
        /// Reads into a caller-owned buffer without retries or sidecar updates. dataLength is -1 on
        /// an empty path, a missing file or an exception.
        /// </summary>
        public bool LoadFile(string path, ref byte[] outputBuffer, out int dataLength)
        {
            if (string.IsNullOrEmpty(path))
            {
                Log.Info("Could not load file with empty path");
                dataLength = -1;
                return false;
            }

            string absPath = GetAbsolutePath(path);
            if (!FileExistsAbsolutePath(absPath))
            {
                Log.Info("File does not exist: " + absPath);
                dataLength = -1;
                return false;
            }

            try
            {
                dataLength = _filesManager.GetLength(absPath);
                // Example: a 3,000,000-byte file with a 2,097,152-byte buffer gets a new buffer of
                // 3,000,000 + 1,048,576 = 4,048,576 bytes; the old contents are not copied.
                if (dataLength > outputBuffer.Length)
                {
                    int growSizeInBytes = dataLength + 1024 * 1024; //Add extra 1 MB for safety
                    Log.Warning("LoadFile: OutputBuffer is too small. Resizing.", "old size: ", outputBuffer.Length, " new size: ", growSizeInBytes);
                    outputBuffer = new byte[growSizeInBytes];
                }

                int readBytesCount = 0;
                _filesManager.ReadAllBytes(absPath, ref outputBuffer, out readBytesCount);
                // On a short read, dataLength keeps the expected length even though false is
                // returned.
                if (readBytesCount != dataLength)
                {
                    Log.Error("Read bytes does not match expected length", "expected: ", dataLength, " read: ", readBytesCount);
                    return false;
                }
                return true;
            }
            catch (Exception exception)
            {
                Log.Error("Error while reading file", exception.ToString());
                dataLength = -1;
                return false;
            }       
        }

        public void LoadFileAsync(string path, Action<byte[]> onLoaded, bool gameReloadOnError = true, Action<Exception> onException = null, bool useMetaFile = true)
        {
            // A null or empty path or a missing file calls onLoaded(null) synchronously, and a
            // null onLoaded makes the call do nothing. The read itself runs in a Future without
            // retries.
            if (string.IsNullOrEmpty(path) || onLoaded == null)
            {
                if(onLoaded != null)
                {
                    onLoaded(null);
                }
                return;
            }
            string absPath = GetAbsolutePath(path);
            if (!FileExistsAbsolutePath(absPath))
            {
                onLoaded(null);
                return;
            }
            var future = new Future<byte[]>();
            future.Process(() =>
            {
                try
                {
                    var bytes = _filesManager.ReadAllBytes(absPath);
                    // Only a non-empty read refreshes the sidecar.
                    if (bytes.Length > 0 && useMetaFile)
                    {
                        UpdateMeta(path, null, gameReloadOnError);
                    }
                    return bytes;
                }
                catch (Exception ex)
                {
                    // A failed read drops the path from the cache. With onException set, the
                    // lambda returns null instead of throwing.
                    if (UseFileListCache)
                    {
                        _storedFiles.Remove(absPath);
                    }
                    if (onException == null)
                    {
                        throw;
                    }
                    onException(ex);
                    return null;
                }
            });
            future.OnSuccess((bytes) => onLoaded(bytes.Value));
        }

        /// <summary>
        /// Run this method on a background thread only!
        /// </summary>
        public void RemoveAllFilesWithPrefix(string dir, string prefix, SearchOption option)
        {
            // An empty prefix or a missing directory does nothing, so an empty prefix never
            // selects every file.
            if (string.IsNullOrEmpty(prefix) || !_fileSystem.Directory.Exists(dir))
            {
                return;
            }
            if (UseFileListCache)
            {
                HashSet<string> filesToRemove = new HashSet<string>();
                // Trailing separators are trimmed so both matches compare against the bare
                // directory. For example, dir "/data/cache/" with prefix "img_" matches
                // "/data/cache/img_1.png" in both modes, but matches "/data/cache/sub/img_2.png"
                // only with AllDirectories.
                string dirPath = dir.TrimEnd(_fileSystem.Path.DirectorySeparatorChar, _fileSystem.Path.AltDirectorySeparatorChar);
                // Iterates a snapshot of the set; matches are collected first and removed in a
                // second loop.
                foreach (var file in _storedFiles.CopySet().Each())
                {
                    bool inDir = option == SearchOption.TopDirectoryOnly
                        ? _fileSystem.Path.GetDirectoryName(file) == dirPath
                        : file.StartsWith(dirPath + _fileSystem.Path.DirectorySeparatorChar);
                    // Matching is on the file name, so a file's .qlmeta sidecar shares its prefix
                    // and is removed along with it.
                    if (inDir && _fileSystem.Path.GetFileName(file).StartsWith(prefix))
                    {
                        filesToRemove.Add(file);
                    }
                }
                foreach (var file in filesToRemove.Each())
                {
                    RemoveAbsFilePath(file);
                }
            }
            else
            {
                // Without the cache, the disk is searched with the pattern made of the prefix
                // followed by *.
                string[] data = _fileSystem.Directory.GetFiles(dir, prefix + "*", option);
                for (int i = 0; i < data.Length; ++i)
                {
                    RemoveAbsFilePath(data[i]);
                }
            }
        }

        /// <summary>
        /// Takes a path relative to the root, and returns false when deletion fails or throws.
        /// </summary>
        public bool RemoveFile(string path)
        {
            string absPath = GetAbsolutePath(path);
            if (UseFileListCache)
            {
                _storedFiles.Remove(absPath);
            }
            return RemoveAbsFilePath(absPath);
        }

        public void RemoveMetaFile(string path)
        {
            string metaFilePath = GetMetaFilePath(path);
            RemoveFile(metaFilePath);
        }

        public void RemoveFilesWithPrefixRecursive(string prefix)
        {
            RemoveAllFilesWithPrefix(_persistentDataPath, prefix, SearchOption.AllDirectories);
        }

        public void RemoveFilesWithPrefix(string dir, string prefix)
        {
            RemoveAllFilesWithPrefix(_fileSystem.Path.Combine(_persistentDataPath, dir), prefix, SearchOption.TopDirectoryOnly);
        }

        /// <summary>
        /// Run only on non-UI thread! It looks through all the files in the persistentDataPath. It checks the meta-files for old files, that are more than TTL defined in
        /// the meta-file or in the FileStorage. Deletes those files.
        /// </summary>
        public void RemoveOldFiles()
        {
            // Every file under the root is passed to CheckFileMeta, which ignores all but sidecar
            // files.
            ExecuteOnFiles(_persistentDataPath, CheckFileMeta);
        }

        public void UpdateMeta(string path, Dictionary<string, object> info = null, bool gameReloadOnError = true)
        {
            // Merges info over the existing sidecar entries, or over an empty set if there is no
            // sidecar, and rewrites the sidecar, which also stamps the current time.
            var dict = GetMeta(path);
            if (dict == null)
            {
                dict = new Dictionary<string, object>();
            }
            if (info != null)
            {
                foreach (var pair in info)
                {
                    dict[pair.Key] = pair.Value;
                }
            }
            CreateMetaFile(path, dict, gameReloadOnError);
        }

        public Dictionary<string, object> GetMeta(string path)
        {
            string metaPath = GetAbsolutePath(GetMetaFilePath(path));
            return GetMetaFileData(metaPath);
        }

        public void CreateDirectoryForFile(string filePath)
        {
            var absPath = GetAbsolutePath(filePath);
            // GetDirectoryName returns null for a root path, and then nothing is created.
            string dir = _fileSystem.Path.GetDirectoryName(absPath);
            if (dir != null)
            {
                if (!_fileSystem.Directory.Exists(dir))
                {
                    _fileSystem.Directory.CreateDirectory(dir);
                }
            }
        }

        public bool RemoveDirectory(string path, bool recursive)
        {
            var absPath = GetAbsolutePath(path);
            if (absPath != null && _fileSystem.Directory.Exists(absPath))
            {
                _fileSystem.Directory.Delete(absPath, recursive);
                // The cache is rebuilt by walking the whole root rather than pruned; this step
                // does nothing when the cache is off.
                CacheFilePaths();
                return true;
            }
            return false;
        }

        public bool FileExistsAbsolutePath(string path)
        {
            // While the cache is on, existence comes from the set, so files written outside this
            // class stay unseen until the cache is rebuilt.
            return UseFileListCache ? _storedFiles.Contains(path) : _filesManager.FileExists(path);
        }

        public bool FileExistsRelativePath(string path)
        {
            var absPath = GetAbsolutePath(path);
            return UseFileListCache ? _storedFiles.Contains(absPath) : _filesManager.FileExists(absPath);
        }

        public int GetFileSize(string path)
        {
            var absPath = GetAbsolutePath(path);
            return _filesManager.GetLength(absPath);
        }

        public bool Move(string oldName, string newName)
        {
            var absOldName = GetAbsolutePath(oldName);
            var absNewName = GetAbsolutePath(newName);
            // Refuses to overwrite: fails when the source is missing or the target already exists.
            // Only the data file is moved, and a .qlmeta sidecar keeps its old name.
            if (!FileExistsAbsolutePath(absOldName) || FileExistsAbsolutePath(absNewName))
            {
                return false;
            }
            try
            {
                _filesManager.Move(absOldName, absNewName);
                if (UseFileListCache)
                {
                    _storedFiles.Remove(absOldName);
                    _storedFiles.Add(absNewName);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Info("Exception while moving files: " + e);
                return false;
            }
        }

        /// <summary>
        /// Returns bare names of files directly inside the directory, leaving out sidecars. The
        /// directory's existence is always checked on disk, while the file list comes from the
        /// cache when the cache is on.
        /// </summary>
        public HashSet<string> GetFilesForDirectory(string path)
        {
            string absPath = GetAbsolutePath(path);
            if (absPath == null || !_fileSystem.Directory.Exists(absPath))
            {
                return new HashSet<string>();
            }

            HashSet<string> allFiles = UseFileListCache ? _storedFiles.CopySet() : new HashSet<string>(_fileSystem.Directory.GetFiles(absPath));
            HashSet<string> actualFiles = new HashSet<string>();
            foreach (var file in allFiles.Each())
            {
                if (_fileSystem.Path.GetDirectoryName(file) == absPath && !file.EndsWith(META_POSTFIX))
                {
                    actualFiles.Add(_fileSystem.Path.GetFileName(file));
                }
            }

            return actualFiles;
        }

        /// <summary>
        /// A null path gives null and an empty path gives the root itself. The standard
        /// Path.Combine returns an already absolute path unchanged, so absolute paths pass through.
        /// </summary>
        public string GetAbsolutePath(string path)
        {
            if (path == null)
            {
                return null;
            }
            return path.Length == 0
                ? _persistentDataPath
                : _fileSystem.Path.Combine(_persistentDataPath, path);
        }

        #endregion File storage administration

        #region Meta data

        private void CacheFilePaths()
        {
            if (!UseFileListCache)
            {
                return;
            }
            // The set is cleared first, so paths no longer on disk drop out.
            _storedFiles.Clear();
            ExecuteOnFiles(_persistentDataPath, CacheFile);
        }

        private void CacheFile(string path)
        {
            _storedFiles.Add(path);
        }

        /// <summary>
        /// Returns null when the exists check does not see the path or the name does not end in
        /// .qlmeta; otherwise the JSON text is deserialized into a dictionary.
        /// </summary>
        private Dictionary<string, object> GetMetaFileData(string filePath)
        {
            if (!FileExistsAbsolutePath(filePath))
            {
                return null;
            }
            string fileName = _fileSystem.Path.GetFileName(filePath);
            if (fileName == null || !fileName.EndsWith(META_POSTFIX))
            {
                return null;
            }
            Dictionary<string, object> data;
            JsonHelper.TryDeserialize(_filesManager.ReadAllText(filePath), out data);
            return data;
        }

        private void CheckFileMeta(string filePath)
        {
            var data = GetMetaFileData(filePath);
            if (data == null)
            {
                return;
            }
            // A sidecar without a ts entry makes this indexer throw. ExecuteOnFiles catches the
            // exception, and the remaining files and subdirectories of that directory are then
            // skipped.
            var timestamp = Converter.ConvertToObject<int>(data[META_TIMESTAMP]);
            int ttl = FILE_TTL_SEC;
            object ttlValue;
            if (data.TryGetValue(META_TTL, out ttlValue))
            {
                ttl = Converter.ConvertToObject<int>(ttlValue);
            }
            // Example: ts 1,000,000 with no ttl expires once the timestamper returns more than
            // 1,604,800; a ttl of 60 would expire it after 1,000,060.
            var isFileOld = timestamp + ttl < _timestamper.GetTimestamp();

            if (isFileOld)
            {
                // Both the sidecar and its data file are deleted.
                RemoveAbsFilePath(filePath);
                RemoveAbsFilePath(GetFilePathFromMetaFilePath(filePath));
                return;
            }
            // For a kept file, both paths are added to the set, even when the cache flag is off.
            _storedFiles.Add(filePath);
            _storedFiles.Add(GetFilePathFromMetaFilePath(filePath));
        }

        private string GetMetaFilePath(string path)
        {
            return path + META_POSTFIX;
        }

        private string GetFilePathFromMetaFilePath(string path)
        {
            // Replace strips every occurrence of .qlmeta, not only the one at the end.
            return path.Replace(META_POSTFIX, "");
        }

        private void CreateMetaFile(string path, Dictionary<string, object> info = null, bool gameReloadOnError = true)
        {
            // The caller's dictionary is used and changed in place, because ts is written into it.
            var dict = info ?? new Dictionary<string, object>();
            // ts is stored as an int, matching the int conversion in CheckFileMeta.
            dict[META_TIMESTAMP] = (int)_timestamper.GetTimestamp();
            string serialized;
            // If serialization fails, no sidecar is written and nothing is reported.
            if (JsonHelper.TrySerialize(dict, out serialized, true))
            {
                SaveSingleFile(GetMetaFilePath(path), serialized, gameReloadOnError);
            }
        }

        #endregion Meta data

        #region Helper methods

        /// <summary>
        /// Null data or an empty path returns false without touching the disk. Directory creation
        /// sits outside the try, so its exceptions reach the caller. The path joins the cache only
        /// after the write succeeds.
        /// </summary>
        private bool SaveSingleFile(string path, byte[] data, int offset, int length, bool gameReloadOnError)
        {
            if (data == null || string.IsNullOrEmpty(path))
            {
                return false;
            }
            CreateDirectoryForFile(path);
            var absPath = GetAbsolutePath(path);
            try
            {
                TryToPerformIOOperation(() => _filesManager.WriteBytes(absPath, data, offset, length));
                if (UseFileListCache)
                {
                    _storedFiles.Add(absPath);
                }
            }
            catch (Exception e)
            {
                CheckException(e, path, gameReloadOnError);
                return false;
            }
            if (LogEnabled)
            {
                Log.Message(MessageType.Debug, "file saved: ", absPath);
            }
            return true;
        }

        private bool SaveSingleFile(string path, string data, bool gameReloadOnError)
        {
            // An empty string counts as nothing to save and returns false, so empty text files are
            // never written.
            if (string.IsNullOrEmpty(data) || string.IsNullOrEmpty(path))
            {
                return false;
            }
            CreateDirectoryForFile(path);
            var absPath = GetAbsolutePath(path);
            try
            {
                TryToPerformIOOperation(() => _filesManager.WriteAllText(absPath, data));
                if (UseFileListCache)
                {
                    _storedFiles.Add(absPath);
                }
            }
            catch (Exception e)
            {
                CheckException(e, path, gameReloadOnError);
                return false;
            }
            if (LogEnabled)
            {
                Log.Message(MessageType.Debug, "file saved: ", absPath);
            }
            return true;
        }

        /// <summary>
        /// Runs the operation up to five times. After failing try n (1 to 4) it sleeps 3^n ms, that
        /// is 3, 9, 27 and then 81 ms, 120 ms in all, blocking the calling thread. The fifth
        /// failure is logged and rethrown.
        /// </summary>
        private void TryToPerformIOOperation(Action operation)
        {
            for (int IOTry = 0; IOTry < IO_OPERATION_MAX_TRIES; IOTry++)
            {
                int currentTry = IOTry + 1;
                try
                {
                    operation.Invoke();
                    if(IOTry > 0)
                    {
                        Log.Stat("IO Operation succeeded after some tries!", "Try #", currentTry);
                    }
                    
                    break;
                }
                catch (Exception e)
                {
                    if (currentTry < IO_OPERATION_MAX_TRIES)
                    {
                        int waitTime = (int)Math.Pow(3, currentTry);
                        if (IOTry == 0)
                        {
                            Log.Stat("IO Operation failed, retrying...");
                        }
                        Log.Info("Retrying in " + waitTime + " ms...");
                        Thread.Sleep(waitTime);
                    }
                    else
                    {
                        Log.Info("IO operation failed too many times, throwing exception...");
                        Log.Info(e.ToString()); //Log the exception before rethrowing it
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Within LOG_INTERVAL seconds of the last reported failure, further failures are neither
        /// logged nor raised as events. Disk-full failures raise OnDiskFullEvent with IsCritical
        /// true, and others go through LogError.
        /// </summary>
        private void CheckException(Exception e, string path, bool gameReloadOnError)
        {
            if (Time.SecondsSinceStartup > _lastDebugTime + LOG_INTERVAL)
            {
                if (IsDiskFullException(e))
                {
                    Log.Info("file storage: disk is full, cannot save file", "path: ", path);
                    OnDiskFullEvent(this, new DiskFullEventArgs(true));
                }
                else
                {
                    LogError(gameReloadOnError, "file storage: cannot save file", "[Error Description] ", "path: ", path, "\nexception: ", e);
                }
                _lastDebugTime = Time.SecondsSinceStartup;
            }
        }

        /// <summary>
        /// The path leaves the cache before the delete, so it is gone from the set even when
        /// deletion fails.
        /// </summary>
        private bool RemoveAbsFilePath(string absPath)
        {
            if (UseFileListCache)
            {
                _storedFiles.Remove(absPath);
            }
            try
            {
                return _filesManager.FileDelete(absPath);
            }
            catch (Exception e)
            {
                Log.Info("Could not remove file: " + absPath + " Exception: " + e);
                return false;
            }
        }

        /// <summary>
        /// Walks depth first, handling a directory's files before its subdirectories. Each level
        /// has its own catch, so an exception ends only the directory where it happens, and the
        /// parent continues with its next subdirectory.
        /// </summary>
        private void ExecuteOnFiles(string searchDir, Action<string> onFilePath)
        {
            try
            {
                string[] files = _fileSystem.Directory.GetFiles(searchDir);
                for (int i = 0; i < files.Length; i++)
                {
                    onFilePath(files[i]);
                }
                var dirs = _fileSystem.Directory.GetDirectories(searchDir);
                for (int i = 0; i < dirs.Length; i++)
                {
                    ExecuteOnFiles(dirs[i], onFilePath);
                }
            }
            catch (Exception e)
            {
                Log.Info(string.Format("Exception while running 'ExecuteOnFiles': {0}", e));
            }
        }

        private bool IsDiskFullException(Exception e)
        {
            IOException ioException = e as IOException;
            // A disk-full failure is recognised only from an IOException whose message contains
            // "disk full", in any letter case.
            return ioException != null && ioException.Message.ToLower().Contains("disk full");
        }

        #endregion Helper methods
    }
}
