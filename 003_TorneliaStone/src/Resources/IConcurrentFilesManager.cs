/*
 * Path-based file operations: whole and partial writes, text and byte reads, a read into a ref
 * buffer with an out length, plus length, delete, exists and move between absolute paths.
 */
namespace Tornelia.Stone.Resources
{
	public interface IConcurrentFilesManager
	{
		void WriteAllText(string path, string text);

		void WriteAllBytes(string path, byte[] bytes);

		void WriteBytes(string path, byte[] bytes, int offset, int length);

		string ReadAllText(string path);

		byte[] ReadAllBytes(string path);

		void ReadAllBytes(string path, ref byte[] buffer, out int readLength);

		int GetLength(string path);

		bool FileDelete(string path);

		bool FileExists(string path);

		void Move(string absSource, string absTarget);
	}
}
