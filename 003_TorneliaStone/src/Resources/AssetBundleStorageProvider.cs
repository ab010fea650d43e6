/*
 * Stores, loads, lists and deletes data files under one storage directory by handing each
 * operation to an injected IFileStorage. Most methods first turn the caller's path into storage
 * directory plus path. Several methods report a null argument through the onError callback and
 * return a failure value instead of throwing. Saves delete any existing file and then write it
 * without a .qlmeta sidecar. LoadData can hand back a larger buffer than the one passed in.
 */
namespace Tornelia.Stone.Resources
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public class AssetBundleStorageProvider : IDisposable, IAssetBundleStorageProvider
    {
        private Action<string> _onError = null;

        private readonly string _storageDirectoryPath = null;

        private readonly IFileStorage _fileStorage = null;

        /// <summary>
        /// When storageDirectoryPath is null or empty, onError is invoked and the directory field
        /// stays null, while the storage and callback are still kept.
        /// </summary>
        public AssetBundleStorageProvider(string storageDirectoryPath, Action<string> onError, IFileStorage fileStorage)
        {
            _fileStorage = fileStorage;
            _onError = onError;
            if (string.IsNullOrEmpty(storageDirectoryPath))
            {
                _onError?.Invoke("`storageDirectoryPath` parameter cannot be null or empty!");
                return;
            }
            _storageDirectoryPath = storageDirectoryPath;

            ResourcesManager.Log("=== STORAGE PATH: " + _storageDirectoryPath);
        }

        public void Dispose()
        {
            // Only the error callback is dropped; every later report uses a null-conditional call,
            // so failures after Dispose go unreported.
            _onError = null;
        }

        /// <summary>
        /// With FileStorage the result holds bare file names found directly in the directory,
        /// leaving out .qlmeta sidecars and subdirectories.
        /// </summary>
        public HashSet<string> GetAllData()
        {
            return _fileStorage.GetFilesForDirectory(_storageDirectoryPath);
        }

        public bool HasData(string path)
        {
            if (path == null)
            {
                _onError?.Invoke("path");
                return false;
            }
            string fileName = Path.Combine(_storageDirectoryPath, path);

            return _fileStorage.FileExistsRelativePath(fileName);
        }

        public bool HasDataAndNotEmpty(string path)
        {
            if (path == null)
            {
                _onError?.Invoke("path");
                return false;
            }
            string fileName = Path.Combine(_storageDirectoryPath, path);

            // A zero-length file is treated the same as a missing one.
            return _fileStorage.FileExistsRelativePath(fileName) && _fileStorage.GetFileSize(fileName) > 0;
        }

        public void SaveData(string path, byte[] data)
        {
            // A null array forwards length 0, and the overload below then reports the null through
            // onError.
            SaveData(path, data, 0, data == null ? 0 : data.Length);
        }

        public void SaveData(string path, byte[] data, int offset, int length)
        {
            if (path == null)
            {
                _onError?.Invoke("path");
                return;
            }
            if (data == null)
            {
                _onError?.Invoke("data");
                return;
            }
            string fileName = Path.Combine(_storageDirectoryPath, path);
            // Any existing file is deleted before the write. With useMetaFile false no sidecar is
            // written, so FileStorage.RemoveOldFiles never expires these files.
            _fileStorage.RemoveFile(fileName);
            _fileStorage.SaveFile(fileName, data, offset, length, useMetaFile: false);
        }

        public bool LoadData(string path, ref byte[] dataStaticBuffer, out int dataLength)
        {
            if (path == null)
            {
                _onError?.Invoke("path canot be null");
                dataLength = -1;
                return false;
            }

            if(dataStaticBuffer == null)
            {
                _onError?.Invoke("dataStaticBuffer cannot be null");
                dataLength = -1;
                return false;
            }

            var fileName = Path.Combine(_storageDirectoryPath, path);
            // FileStorage may replace dataStaticBuffer with a larger array (file length plus 1
            // MB), and it sets dataLength to -1 when the file cannot be read.
            return _fileStorage.LoadFile(fileName, ref dataStaticBuffer, out dataLength);
        }

        public bool DeleteData(string path)
        {
            if (path == null)
            {
                _onError?.Invoke("DeleteData: path is null");
                return false;
            }
            string fileName = Path.Combine(_storageDirectoryPath, path);
            return _fileStorage.RemoveFile(fileName);
        }

        public bool DeleteDataFullPath(string fullPath)
        {
            // The path is not combined with the storage directory. The IFileStorage still resolves
            // it, and FileStorage's Path.Combine leaves an absolute path unchanged.
            return _fileStorage.RemoveFile(fullPath);
        }

        public void Cleanup()
        {
            // Deletes the whole storage directory recursively, after which FileStorage rebuilds
            // its file cache.
            _fileStorage.RemoveDirectory(_storageDirectoryPath, true);
        }

        public string GetAbsoluteFilePath(string storageId)
        {
            if (storageId == null)
            {
                _onError?.Invoke("storageId");
                return null;
            }
            var fileName = Path.Combine(_storageDirectoryPath, storageId);
            return _fileStorage.GetAbsolutePath(fileName);
        }

        public bool MoveDataFile(string oldBundleFileName, string bundleInfoFileName)
        {
            // With FileStorage this fails when the source is missing or the target already exists.
            return _fileStorage.Move(Path.Combine(_storageDirectoryPath, oldBundleFileName), Path.Combine(_storageDirectoryPath, bundleInfoFileName));
        }

        public int GetDataSize(string path)
        {
            var absPath = Path.Combine(_storageDirectoryPath, path);
            return _fileStorage.GetFileSize(absPath);
        }
    }

}
