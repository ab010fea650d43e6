/*
 * Reads values one after another from a byte array, advancing a position and throwing before any
 * read would pass the logical length. Because it is a struct, a copy keeps its own position, so
 * pass it by ref when reads must advance the caller's reader.
 */
using System;

namespace Tornelia.Stone.Utils
{
	public struct ArrayReader
	{
		public readonly byte[] Array;
		
		int _currentPosition;
		int _length;

		public ArrayReader(byte[] array)
		{
			Array = array;
			_length = array.Length;
			_currentPosition = 0;
		}
		
		/// <summary>
		/// The length may be shorter than the array, to read only a filled prefix; it is not
		/// checked against the array's size.
		/// </summary>
		public ArrayReader(byte[] array, int length)
		{
			Array = array;
			_length = length;
			_currentPosition = 0;
		}

		public uint ReadUInt32()
		{
			Check(4);

			// BitConverter reads in the machine's byte order.
			var result = BitConverter.ToUInt32(Array, _currentPosition);

			_currentPosition += 4;
			return result;
		}

		public byte[] ReadBytes(int count)
		{
			Check(count);

			var bytes = new byte[count];
			System.Array.Copy(Array, _currentPosition, bytes, 0, count);

			_currentPosition += count;
			return bytes;
		}

		void Check(int length)
		{
			// With a length of 6 and a position of 4, a 4-byte read aims at 8 and throws.
			var goal = _currentPosition + length;
			if (goal > _length)
				throw new Exception($"Tried to read after the end of an array. Goal: {goal} Length: {_length}");
		}

		public bool IsAtTheEnd()
		{
			return _currentPosition == _length;
		}

		public int GetCurrentPosition()
		{
			return _currentPosition;
		}
		
		public int Progress(int count)
		{
			Check(count);
			_currentPosition += count;
			return _currentPosition;
		}
	}
}
