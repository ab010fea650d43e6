/*
 * File storage keyed by path, offering sync and async save and load, optional metaInfo
 * dictionaries with useMetaFile and gameReloadOnError flags, several removal forms, meta access,
 * directory helpers and existence checks by absolute or relative path.
 */
namespace Tornelia.Stone.Resources
{
	using System;
	using System.Collections.Generic;
	using System.IO;

	public interface IFileStorage
	{
		event EventHandler<DiskFullEventArgs> OnDiskFullEvent;

		/// <summary>
		/// metaInfo defaults to null, and gameReloadOnError and useMetaFile default to true.
		/// </summary>
		bool SaveFile(string path, string content,
			Dictionary<string, object> metaInfo = null,
			bool gameReloadOnError = true, bool useMetaFile = true);

		bool SaveFile(string path, byte[] data, int offset, int length,
			Dictionary<string, object> metaInfo = null,
			bool gameReloadOnError = true, bool useMetaFile = true);

		/// <summary>
		/// The async save reports through optional onFinished and onException callbacks instead of
		/// a return value.
		/// </summary>
		void SaveFileAsync(string path, byte[] data,
			Dictionary<string, object> metaInfo = null,
			Action onFinished = null, bool gameReloadOnError = true, bool useMetaFile = true, Action<Exception> onException = null);

		byte[] LoadFile(string path, bool gameReloadOnError = true, bool useMetaFile = true);

		/// <summary>
		/// This overload fills a caller buffer passed by ref, so it may be replaced, and gives the
		/// length back through out.
		/// </summary>
		bool LoadFile(string path, ref byte[] outputBuffer, out int dataLength);

		void LoadFileAsync(string path, Action<byte[]> onLoaded, bool gameReloadOnError = true, Action<Exception> onException = null,
			bool useMetaFile = true);

		/// <summary>
		/// Removal comes as one path, a meta file, a prefix in one directory, a prefix with a
		/// SearchOption, or a prefix alone recursively.
		/// </summary>
		void RemoveAllFilesWithPrefix(string dir, string prefix, SearchOption option);

		bool RemoveFile(string path);

		void RemoveMetaFile(string path);

		void RemoveFilesWithPrefixRecursive(string prefix);

		void RemoveFilesWithPrefix(string dir, string prefix);

		void RemoveOldFiles();

		void UpdateMeta(string path, Dictionary<string, object> info = null, bool gameReloadOnError = true);

		Dictionary<string, object> GetMeta(string path);

		void CreateDirectoryForFile(string filePath);

		bool RemoveDirectory(string path, bool recursive);

		bool FileExistsAbsolutePath(string path);

		bool FileExistsRelativePath(string path);

		HashSet<string> GetFilesForDirectory(string path);

		string GetAbsolutePath(string path);

		int GetFileSize(string path);

		bool Move(string oldName, string newName);
	}
}
