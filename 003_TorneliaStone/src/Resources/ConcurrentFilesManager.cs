/*
 * Serialises file access by path: each read, write, delete, existence check, length query and move
 * locks the object NamedLocksContainer returns for its path, then calls the injected file system
 * abstraction inside that lock. Writes of null text or bytes are logged and skipped instead of
 * reaching the file system.
 */
using System.IO;
using Tornelia.Stone.Logging;
using Tornelia.Stone.Utils;

namespace Tornelia.Stone.Resources
{
    /* needed for avoiding conflicts between concurrent accesses to the same file */

    public class ConcurrentFilesManager : IConcurrentFilesManager
    {
        private readonly System.IO.Abstractions.IFileSystem _fileSystem;
        /// <summary>
        /// Supplies a lock object per path name; every method locks on GetLock(path) before
        /// touching the file.
        /// </summary>
        private readonly NamedLocksContainer _locks = new NamedLocksContainer();

        public ConcurrentFilesManager(System.IO.Abstractions.IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public void WriteAllText(string path, string text)
        {
            // Null text is logged with the path and ignored, so any existing file keeps its
            // content.
            if (text == null)
            {
                Log.Error("trying to save null text to file", path);
                return;
            }

            lock (_locks.GetLock(path))
            {
                _fileSystem.File.WriteAllText(path, text);
            }
        }

        public void WriteAllBytes(string path, byte[] bytes)
        {
            if (bytes == null)
            {
                Log.Error("trying to save null data to file", path);
                return;
            }

            lock (_locks.GetLock(path))
            {
                _fileSystem.File.WriteAllBytes(path, bytes);
            }
        }

        public void WriteBytes(string path, byte[] bytes, int offset, int length)
        {
            if (bytes == null)
            {
                Log.Error("trying to save null data to file", path);
                return;
            }

            lock (_locks.GetLock(path))
            {
                // FileMode.Create truncates an existing file, so afterwards it holds only the
                // written slice; for example, offset 4 and length 10 leave bytes[4] to bytes[13].
                using (var file = _fileSystem.File.Open(path, FileMode.Create, FileAccess.Write))
                {
                    file.Write(bytes, offset, length);
                }
            }
        }

        public string ReadAllText(string path)
        {
            lock (_locks.GetLock(path))
            {
                return _fileSystem.File.ReadAllText(path);
            }
        }

        public byte[] ReadAllBytes(string path)
        {
            lock (_locks.GetLock(path))
            {
                return _fileSystem.File.ReadAllBytes(path);
            }
        }

        /// <summary>
        /// Fills the caller's buffer from index 0 and never grows or replaces it; readLength tells
        /// how many bytes arrived.
        /// </summary>
        public void ReadAllBytes(string path, ref byte[] buffer, out int readLength)
        {
            lock(_locks.GetLock(path))
            using (var stream = _fileSystem.File.OpenRead(path))
            {
                int read = 0;
                int len;
                do
                {
                    // The loop ends when Read returns 0, either at end of file or once read equals
                    // buffer.Length and the requested count is 0; a 100-byte buffer thus holds at
                    // most the first 100 bytes of a larger file.
                    len = stream.Read(buffer, read, buffer.Length - read);
                    read += len;
                } while (len != 0);

                readLength = read;
            }
        }

        public int GetLength(string path)
        {
            lock (_locks.GetLock(path))
            {
                // The file length is a long and is narrowed to int here.
                return (int)_fileSystem.FileInfo.FromFileName(path).Length;
            }
        }

        public bool FileDelete(string path)
        {
            lock (_locks.GetLock(path))
            {
                // The existence check and the delete share one lock, so the result tells whether
                // this call removed the file.
                if (_fileSystem.File.Exists(path))
                {
                    _fileSystem.File.Delete(path);
                    return true;
                }
                return false;
            }
        }

        public bool FileExists(string path)
        {
            lock (_locks.GetLock(path))
            {
                return _fileSystem.File.Exists(path);
            }
        }

        public void Move(string absSource, string absTarget)
        {
            // Only the source path's lock is taken; the target path is not locked.
            lock (_locks.GetLock(absSource))
            {
                _fileSystem.File.Move(absSource, absTarget);
            }
        }
    }
}
