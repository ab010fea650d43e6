/*
 * Adds a whole-array SaveFile to any IFileStorage, forwarding offset 0 and the array's full
 * length.
 */
using System.Collections.Generic;

namespace Tornelia.Stone.Resources
{
    public static class FileStorageExtensions
    {
        public static void SaveFile(this IFileStorage fileStorage, string path, byte[] data, Dictionary<string, object> metaInfo = null, bool gameReloadOnError = true, bool useMetaFile = true)
        {
            fileStorage.SaveFile(path, data, 0, data.Length, metaInfo, gameReloadOnError, useMetaFile);
        }
    }
}
