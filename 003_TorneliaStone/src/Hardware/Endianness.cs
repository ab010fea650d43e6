/*
 * Reverses the byte order of fixed-size integers and floating-point values. The signed and
 * floating overloads reinterpret their bits as the matching unsigned type, swap them, and
 * reinterpret the result back. IsLittle reports the host order so callers can decide whether a
 * swap is needed.
 */
using System;
using System.Runtime.InteropServices;

namespace Tornelia.Stone.Hardware
{
	static public class Endianness
	{
		static public bool IsLittle { get { return BitConverter.IsLittleEndian; } }

		/// <summary>
		/// 0x1234 becomes 0x3412: the high byte moves down and the low byte moves up.
		/// </summary>
		static public ushort Swap(ushort val)
		{
			return (ushort)((((val & 0xFF00) >> 8) & 0x00FF) |
					// Sign extension to int is OK as we cast back to ushort
					(((int)val << 8) & 0xFF00));
		}

		static public short Swap(short val)
		{
			return (short)Swap((ushort)val);
		}

		static public uint Swap(uint val)
		{
			// Rotates the halves, then swaps the bytes within each half: 0x11223344 becomes
			// 0x33441122, then 0x44332211.
			val = val >> 16 | val << 16;
			val = (val & 0xFF00FF00) >> 8 | (val & 0x00FF00FF) << 8;
			return val;
		}

		static public int Swap(int val)
		{
			return (int)Swap((uint)val);
		}

		static public ulong Swap(ulong val)
		{
			// The same idea in three rounds, exchanging blocks of 32, 16 and 8 bits.
			val = val >> 32 | val << 32;
			val = (val & 0xFFFF0000FFFF0000) >> 16 | (val & 0x0000FFFF0000FFFF) << 16;
			val = (val & 0xFF00FF00FF00FF00) >> 8 | (val & 0x00FF00FF00FF00FF) << 8;
			return val;
		}

		static public long Swap(long val)
		{
			return (long)Swap((ulong)val);
		}

		/// <summary>
		/// Swaps the raw bits, not the number, so the result is meaningful only as a byte image and
		/// may be NaN.
		/// </summary>
		static public float Swap(float val)
		{
			var map = new UInt32SingleMap { Single = val };
			map.UInt32 = Swap(map.UInt32);
			return map.Single;
		}

		static public double Swap(double val)
		{
			var map = new UInt64DoubleMap { Double = val };
			map.UInt64 = Swap(map.UInt64);
			return map.Double;
		}

		/// <summary>
		/// Both fields share offset 0, so writing one and reading the other reinterprets the same
		/// bytes without numeric conversion.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		struct UInt32SingleMap
		{
			[FieldOffset(0)]
			public uint UInt32;
			[FieldOffset(0)]
			public float Single;
		}

		[StructLayout(LayoutKind.Explicit)]
		struct UInt64DoubleMap
		{
			[FieldOffset(0)]
			public ulong UInt64;
			[FieldOffset(0)]
			public double Double;
		}
	}
}
