/*
 * Converts values between host byte order and a fixed big- or little-endian order, swapping only
 * when the host order differs. Because a byte swap is its own inverse, each method works in both
 * directions. BigEndian turns a host value into its big-endian form, and turns a big-endian value
 * read from bytes back into a host value.
 */
namespace Tornelia.Stone.Hardware
{
    public static class AtomExtensions
    {
        /// <summary>
        /// On a little-endian host 0x1234 becomes 0x3412, whose bytes in memory are 12 34, the
        /// big-endian layout. On a big-endian host the value is returned unchanged.
        /// </summary>
        public static ushort BigEndian(this ushort v)
        {
            if (Endianness.IsLittle)
                return Endianness.Swap(v);
            return v;
        }

        public static short BigEndian(this short v)
        {
            if (Endianness.IsLittle)
                return Endianness.Swap(v);
            return v;
        }

        public static uint BigEndian(this uint v)
        {
            if (Endianness.IsLittle)
                return Endianness.Swap(v);
            return v;
        }

        public static int BigEndian(this int v)
        {
            if (Endianness.IsLittle)
                return Endianness.Swap(v);
            return v;
        }

        public static ulong BigEndian(this ulong v)
        {
            if (Endianness.IsLittle)
                return Endianness.Swap(v);
            return v;
        }

        public static long BigEndian(this long v)
        {
            if (Endianness.IsLittle)
                return Endianness.Swap(v);
            return v;
        }

        /// <summary>
        /// The float and double forms return swapped bit images that are meaningful only as bytes.
        /// </summary>
        public static float BigEndian(this float v)
        {
            if (Endianness.IsLittle)
                return Endianness.Swap(v);
            return v;
        }

        public static double BigEndian(this double v)
        {
            if (Endianness.IsLittle)
                return Endianness.Swap(v);
            return v;
        }

        /// <summary>
        /// The mirror case: a swap happens only on a big-endian host, so on a little-endian host
        /// these methods return the value untouched.
        /// </summary>
        public static ushort LittleEndian(this ushort v)
        {
            if (!Endianness.IsLittle)
                return Endianness.Swap(v);
            return v;
        }

        public static short LittleEndian(this short v)
        {
            if (!Endianness.IsLittle)
                return Endianness.Swap(v);
            return v;
        }

        public static uint LittleEndian(this uint v)
        {
            if (!Endianness.IsLittle)
                return Endianness.Swap(v);
            return v;
        }

        public static int LittleEndian(this int v)
        {
            if (!Endianness.IsLittle)
                return Endianness.Swap(v);
            return v;
        }

        public static ulong LittleEndian(this ulong v)
        {
            if (!Endianness.IsLittle)
                return Endianness.Swap(v);
            return v;
        }

        public static long LittleEndian(this long v)
        {
            if (!Endianness.IsLittle)
                return Endianness.Swap(v);
            return v;
        }

        public static float LittleEndian(this float v)
        {
            if (!Endianness.IsLittle)
                return Endianness.Swap(v);
            return v;
        }

        public static double LittleEndian(this double v)
        {
            if (!Endianness.IsLittle)
                return Endianness.Swap(v);
            return v;
        }
    }
}
