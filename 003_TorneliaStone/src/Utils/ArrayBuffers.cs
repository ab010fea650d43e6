/*
 * Holder for a compressed and an uncompressed byte array that callers can reuse.
 */
namespace Tornelia.Stone.Utils
{
    public class ArrayBuffers
    {
        public byte[] CompressedBuffer;
        public byte[] UncompressedBuffer;
    }
}
