/*
 * Holds a full MD5 hash or only its leading bytes, built from hex text or raw bytes, and compares
 * two such values by prefix. The bytes are kept as given, and the hex string is rebuilt from them
 * on every access. Serialization stores only that string and decodes it back on load.
 */
#region Using Directives

using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

#endregion

namespace Tornelia.Stone
{
    [Serializable]
    public struct MD5 : ISerializable
    {
        const string SERIALIZED_MD5 = "md5String";
        public byte[] MD5BytesFragment { get; }
        public string MD5String => StringFormatter.BytesToHex(MD5BytesFragment);
        public bool IsOnlyBeginning => MD5String.Length < 32;
        
        /// <summary>
        /// If no entry with that name exists, the bytes stay null.
        /// </summary>
        public MD5(SerializationInfo info, StreamingContext context)
        {
            MD5BytesFragment = null;

            var enumerator = info.GetEnumerator();

            while (enumerator.MoveNext())
            {
                if (enumerator.Name == SERIALIZED_MD5)
                {
                    MD5BytesFragment = StringFormatter.HexToBytes(enumerator.Value.ToString());
                }
            }
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(SERIALIZED_MD5, MD5String);
        }

        /// <summary>
        /// Accepts 1 to 16 bytes, the size of a full MD5, and keeps the caller's array rather than
        /// a copy, so later changes to that array show here.
        /// </summary>
        private MD5(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }

            if (bytes.Length == 0)
            {
                throw new ArgumentException("MD5 bytes cannot be empty");
            }

            if (bytes.Length > 16)
            {
                throw new ArgumentException("MD5 cannot be longer than 16 bytes");
            }

            MD5BytesFragment = bytes;
        }

        public static MD5 FromString(string md5Fragment)
        {
            if (string.IsNullOrEmpty(md5Fragment))
            {
                throw new ArgumentException("MD5 string cannot be null nor empty");
            }

            if (md5Fragment.Length > 32)
            {
                throw new ArgumentException("MD5 string cannot be longer than 32 characters");
            }

            // HexToBytes decodes only lowercase digits, hence ToLower. An odd length drops its
            // last digit, so "a" decodes to no bytes and the constructor throws.
            return new MD5(StringFormatter.HexToBytes(md5Fragment.ToLower()));
        }

        public static MD5 FromBytes(byte[] md5Bytes)
        {
            return new MD5(md5Bytes);
        }

        /// <summary>
        /// The value with the shorter hex string is treated as a prefix and only its bytes are
        /// compared: "ab12" matches "ab12cd", and values of equal length compare every byte.
        /// </summary>
        public bool Match(MD5 other)
        {
            var fullInstance = this;
            var shards = other;

            if (fullInstance.MD5String.Length < shards.MD5String.Length)
            {
                fullInstance = other;
                shards = this;
            }

            var fullBytes = fullInstance.MD5BytesFragment;
            var shardBytes = shards.MD5BytesFragment;

            for (int hashPos = 0; hashPos < shardBytes.Length; hashPos++)
            {
                if (fullBytes[hashPos] != shardBytes[hashPos])
                    return false;

            }

            return true;
        }

        public override string ToString()
        {
            return MD5String;
        }
    }

    public class SessionConfig
    {
        public string HostUri { get; set; }
        public string Platform { get; set; }
    }
}
