/*
 * Defines the exceptions thrown by Entity.Get: InvalidKeyException wraps a failed key lookup
 * together with the parent path and the key, and NoChildException signals that an entity's data is
 * neither a dictionary nor a list.
 */
namespace DataEntity.Exceptions
{
    using System;

    public class InvalidKeyException : Exception
    {
        private const string InvalidSubchildKeyMessageTemplate = "wrong key ({0} : {1}) for path: {2}";

        public readonly string Path;
        public readonly object Key;

        public InvalidKeyException(string fullPath, object key, Exception innerException) : base(
            GenerateMessage(fullPath, key), innerException)
        {
            Path = fullPath;
            Key = key;
        }

        /// <summary>
        /// The root entity's path is empty, so the message shows "&lt;root&gt;" instead. A null key
        /// prints "null" for both its value and its type.
        /// </summary>
        private static string GenerateMessage(string fullPath, object key)
        {
            if (string.IsNullOrEmpty(fullPath))
            {
                fullPath = "<root>";
            }
            string key1 = key?.ToString() ?? "null";
            string keyType = key?.GetType().ToString() ?? "null";
            return string.Format(InvalidSubchildKeyMessageTemplate, key1, keyType, fullPath);
        }
    }

    class NoChildException : Exception
    {
    }
}
