/*
 * Manages asset bundle files on local storage through a storage provider, keeping each file's
 * graphic id and MD5 fragment in its file name. DiscoverFiles parses every stored name, deletes
 * names that do not parse and renames the rest to their current name. ClearLocalAssets then keeps
 * only files whose id, size and MD5 match an asset in use, and deletes the others.
 */
using Tornelia.Stone.Logging;
using Tornelia.Stone.Utils;
using Zenject;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;


namespace Tornelia.Stone.Resources.AssetsDownloading.Internal
{
	internal class AssetsStorage : IAssetsStorage
	{
		/// <summary>
		/// The match is not anchored. A name like 42_hd_ab12.unity3d gives id 42 and MD5 fragment
		/// ab12, with up to two lowercase word segments allowed in between.
		/// </summary>
		private readonly Regex _filenameRegex = new Regex(@"(?<id>[0-9]+)_([a-z]+_)?([a-z]+_)?(?<md5>[a-z0-9]+).unity3d");
		private readonly IAssetBundleStorageProvider _storageProvider;

		[Inject]
		public AssetsStorage(IAssetBundleStorageProvider storageProvider)
		{
			_storageProvider = storageProvider;
		}

		public void SaveAsset(AssetBundleInfo info, StaticBuffer data, int dataStart, int dataEnd)
		{
			string fileName = info.FileName;
			// An empty range deletes the file. Otherwise dataEnd - dataStart bytes are written, so
			// start 100 and end 350 save 250 bytes.
			if (dataEnd - dataStart == 0)
			{
				_storageProvider.DeleteData(fileName);
			} else
			{
				_storageProvider.SaveData(fileName, data.Data, dataStart, dataEnd - dataStart);
			}
		}

		public AssetBundleInfo[] ClearLocalAssets(AssetEntry[] assetsInUse)
		{
			// ToDictionary throws if two entries in use share a GraphicId.
			var localToEntries = assetsInUse.ToDictionary(x => x.GraphicId);
			var localAssets = DiscoverFiles();
			var assetsToUse = new List<AssetBundleInfo>();
			using (var logger = new AggregateLogger("Assets clear log"))
			{
				var assetsToRemove = new List<AssetBundleInfo>();
				foreach (var info in localAssets)
				{
					AssetEntry correspondingEntry;
					if (!localToEntries.TryGetValue(info.GraphicsId, out correspondingEntry))
					{ // Entry with that graphicsId is not in use
						logger.Info($"Removing asset not in use: '{info.FileName}'");
						assetsToRemove.Add(info);
						continue;
					} 
					if (info.Size != correspondingEntry.Size)
					{ // Size does not match expected
						logger.Info($"Removing file that do not match in size. File: '{info.FileName}' Expected size: {correspondingEntry.Size} actual: {info.Size}");
						assetsToRemove.Add(info);
						continue;
					} 
					if (!info.MD5Fragment.Match(correspondingEntry.MD5))
					{ // Md5 does not match
						logger.Info($"Removing file that do not match MD5. File: '{info.FileName}' expected md5: {correspondingEntry.MD5} actual: {info.MD5Fragment.MD5String}");
						assetsToRemove.Add(info);
						continue;
					}
					assetsToUse.Add(info);
				}
				// Deletion runs after the scan, and a file that cannot be deleted is only logged.
				// It is still left out of the returned array.
				foreach (var toRemove in assetsToRemove)
				{
					if (!_storageProvider.DeleteData(toRemove.FileName))
					{
						logger.Warning($"Could not delete file '{toRemove.FileName}'");
					}
				}
			}
			return assetsToUse.ToArray();
		}

		private AssetBundleInfo[] DiscoverFiles()
		{
			var files = _storageProvider.GetAllData();
			var bundleInfos = new List<AssetBundleInfo>();
			using (var logger = new AggregateLogger("Assets discovery log"))
			{
				foreach (var filename in files)
				{
					if (_storageProvider.HasData(filename))
					{
						int fileSize = _storageProvider.GetDataSize(filename);
						var bundleInfo = FromFile(filename, fileSize);
						if (bundleInfo == null)
						{
							// Files whose names do not parse are deleted without being logged.
							_storageProvider.DeleteData(filename);
						}
						else
						{
							if (bundleInfo.FileName != filename)
							{ // Filename convention changed, rename
								// A file that cannot be renamed is left on disk but is not
								// returned, so ClearLocalAssets neither keeps nor deletes it.
								if (!_storageProvider.MoveDataFile(filename, bundleInfo.FileName))
								{
									logger.Warning($"Could not move file '{filename}' to '{bundleInfo.FileName}'");
									continue;
								} else
								{
									logger.Info($"Renamed file '{filename}' to '{bundleInfo.FileName}'");
								}
							}
							bundleInfos.Add(bundleInfo);
						}
					}
				}
				return bundleInfos.ToArray();
			}
		}

		public AssetBundleInfo FromFile(string filename, int size)
		{
			try
			{
				var match = _filenameRegex.Match(filename);
				// A name that does not match returns null without logging; only exceptions during
				// parsing are logged.
				if (!match.Success)
				{
					return null;
				}
				int assetId;
				if (!int.TryParse(match.Groups["id"].Value, out assetId))
				{
					return null;
				}
				var md5 = MD5.FromString(match.Groups["md5"].Value);
				return new AssetBundleInfo(assetId, md5, size);
			} 
			catch
			{
				Log.Info($"Could not parse asset filename '{filename}'");
				return null;
			}
		}
	}
}
