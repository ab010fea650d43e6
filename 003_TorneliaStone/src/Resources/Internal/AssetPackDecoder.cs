/*
 * Checks whether a byte buffer starts with the expected asset pack header by reading its first
 * 32-bit value and comparing it to a fixed constant. It logs and returns false on null data or a
 * mismatch.
 */
using Tornelia.Stone.Logging;
using Tornelia.Stone.Utils;

namespace Tornelia.Stone.Resources.Internal
{
    internal class AssetPackDecoder
    {
        public static bool CheckPackHeader(byte[] data, int dataLength)
        {
            if (data == null)
            {
                Log.Error("data is null");
                return false;
            }

            var reader = new ArrayReader(data, dataLength);

            uint header = reader.ReadUInt32();

            const uint expectedHeader = 0x4B504C51;

            if (header != expectedHeader)
            {
                // Both values are formatted as eight uppercase hex digits, so the two log entries
                // line up for comparison.
                var expected = expectedHeader.ToString("X8");
                var got = header.ToString("X8");

                Log.Info("Wrong asset pack header!", " Expected: ", expected, " got: ", got);
                return false;
            }

            return true;
        }
    }
}
