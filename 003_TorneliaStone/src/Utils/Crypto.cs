/*
 * Computes MD5 of strings and byte ranges, returned either as bytes or as lowercase hex, and
 * checks a stored digest against data. Every overload ends in GenerateMD5ByteArray, which hashes a
 * null array as empty. The single-byte XOR transform is its own inverse, so one method both
 * encodes and decodes.
 */
using System.Security.Cryptography;
using System.Text;

namespace Tornelia.Stone.Utils
{
    public static class Crypto
    {
        /// <summary>
        /// Two lowercase hex digits per byte, so a 16-byte digest becomes 32 characters.
        /// </summary>
        private const string HASH_STRING_FORMAT = "x2";
        private const byte CRYPTO_KEY = 0xF4;

        public static string GenerateMD5(string input)
        {
            if (input == null)
            {
                // Null text hashes the same as empty text.
                input = "";
            }

            return GenerateMD5(Encoding.UTF8.GetBytes(input));
        }

        public static string GenerateMD5(byte[] bytes)
        {
            // A null array is hashed as zero bytes instead of throwing.
            return GenerateMD5(bytes, 0, bytes != null ? bytes.Length : 0);
        }

        public static string GenerateMD5(byte[] bytes, int bytesOffset, int bytesLength)
        {
            var hash = GenerateMD5ByteArray(bytes, bytesOffset, bytesLength);
            var stringBuilder = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                stringBuilder.Append(hash[i].ToString(HASH_STRING_FORMAT));
            }

            return stringBuilder.ToString();
        }

        public static byte[] GenerateMD5ByteArray(byte[] bytes)
        {
            // bytes.Length is read before any null check, so a null array throws here.
            return GenerateMD5ByteArray(bytes, 0, bytes.Length);
        }

        public static byte[] GenerateMD5ByteArray(byte[] bytes, int bytesOffset, int bytesLength)
        {
            if (bytes == null)
            {
                bytes = new byte[] { };
            }
            using (var md5 = new MD5CryptoServiceProvider())
            {
               // The offset and length must lie within the array, or ComputeHash throws.
               return md5.ComputeHash(bytes, bytesOffset, bytesLength);
            }
        }

        public static bool IsMD5Machting(byte[] md5, byte[] data)
        {
            return IsMD5Machting(md5, data, 0, data.Length);
        }

        public static bool IsMD5Machting(byte[] md5, byte[] data, int dataOffset, int dataLength)
        {
            var dataMd5 = GenerateMD5ByteArray(data, dataOffset, dataLength);
            if (md5 == null && dataMd5 == null)
            {
                return true;
            }

            // The computed digest is never null, so a null expected digest always ends here as a
            // mismatch.
            if (md5 == null || dataMd5 == null || md5.Length != dataMd5.Length)
            {
                return false;
            }
            // Compares byte by byte and stops at the first difference.
            for (int i = 0, count = md5.Length; i < count; i++)
            {
                if (md5[i] != dataMd5[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns a new array and leaves the input unchanged; null or empty input comes back as
        /// the same reference.
        /// </summary>
        public static byte[] EncryptDecrypt(byte[] data, byte key)
        {
            if (data == null || data.Length == 0)
            {
                return data;
            }

            var result = new byte[data.Length];
            for (int i = 0, count = result.Length; i < count; i++)
            {
                result[i] = EncryptDecrypt(data[i], key);
            }

            return result;
        }

        /// <summary>
        /// A zero key falls back to CRYPTO_KEY, so keys 0 and CRYPTO_KEY give the same output.
        /// Applying the same key twice restores the byte: x ^ k ^ k = x.
        /// </summary>
        public static byte EncryptDecrypt(byte value, byte key)
        {
            if (key == 0)
            {
                return (byte)(value ^ CRYPTO_KEY);
            }

            return (byte)(value ^ key);
        }
    }
}
