/*
 * Path-keyed storage of asset data: list, test, save whole or partial arrays, load into a caller
 * buffer, delete, move and size entries, plus cleanup and absolute path lookup.
 */
namespace Tornelia.Stone.Resources
{
	using System.Collections.Generic;

	/// <summary>
	/// The ref parameter lets the implementation replace the output buffer, and the out value gives
	/// the uncompressed length.
	/// </summary>
	public delegate void DecompressPack(byte[] input, int dataOffset, int dataLength, ref byte[] uncompressedBuffer,
		out int uncompreseedDataLength);

	public interface IAssetBundleStorageProvider
	{
		HashSet<string> GetAllData();

		bool HasData(string path);

		bool HasDataAndNotEmpty(string path);

		void SaveData(string path, byte[] data);

		void SaveData(string path, byte[] data, int offset, int length);

		/// <summary>
		/// Follows the same convention: a ref buffer the callee may replace, and an out length.
		/// </summary>
		bool LoadData(string path, ref byte[] dataStaticBuffer, out int dataLength);

		bool DeleteData(string path);

		void Cleanup();

		string GetAbsoluteFilePath(string storageId);

		bool MoveDataFile(string source, string target);

		int GetDataSize(string path);
	}
}
