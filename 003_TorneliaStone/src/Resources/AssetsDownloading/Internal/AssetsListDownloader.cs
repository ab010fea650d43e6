/*
 * Supplies the list of asset entries, either from the settings cache when the stored CRC matches
 * the requested one, or by fetching JSON from a URI and parsing it. A successful parse updates the
 * cached list and CRC. Every failure on the fetched path reaches the caller as a null array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Tornelia.Stone.Logging;
using Tornelia.Stone.Resources.Internal;
using Tornelia.Stone.Utils;
using Newtonsoft.Json.Linq;
using Zenject;

namespace Tornelia.Stone.Resources.AssetsDownloading.Internal
{
	internal class AssetsListDownloader
	{
		private readonly IRemoteDataProvider _remoteDataProvider;
		private readonly Settings _settings;

		[Zenject.Inject]
		public AssetsListDownloader(IRemoteDataProvider remoteDataProvider, Settings settings)
		{
			_remoteDataProvider = remoteDataProvider;
			_settings = settings;
		}

		public void DownloadAssetsList(Action<AssetEntry[]> downloadedCallback, string uri, string newAssetsCRC)
		{
			_remoteDataProvider.IsPaused = false;
			// The cache is used only when a non-empty stored CRC equals newAssetsCRC; in that case
			// the callback runs synchronously before the method returns.
			if (!String.IsNullOrEmpty(_settings.CachedAssetsListCRC.Get()) 
				&& (_settings.CachedAssetsListCRC.Get() == newAssetsCRC)
				&& (_settings.CachedAssetsListCRC.Get() != null))	
			{
				Log.Info("Reading cached assets list from");

				var entries = _settings.CachedAssetsList.Get().ToArray();
				downloadedCallback(entries);
				return;
			}
			string uriToUse = uri;
			Log.Info("Downloading assets list from: " + uriToUse);
			_remoteDataProvider.ObtainData(uriToUse, (data, length) => DataObtained(data, downloadedCallback, newAssetsCRC), (e, f) => { }, null, true);
		}

		private void DataObtained(byte[] data, Action<AssetEntry[]> downloadedCallback, string newAssetsCRC)
		{
			try
			{
				if (data == null)
				{
					downloadedCallback(null);
					return;
				}
				try
				{
					var entries = DataDownloadedCallback(data);
					if (entries == null)
					{
						Log.Info("Assets list parsing failed.");
						downloadedCallback(null);
						return;
					}
					// The cache is written only after a non-null parse. An array that is empty
					// because every entry failed still gets cached under the new CRC.
					_settings.CachedAssetsList.Set(entries.ToList());
					_settings.CachedAssetsListCRC.Set(newAssetsCRC);
					downloadedCallback(entries);
				}
				catch (Exception e)
				{
					Log.Info("Error while parsing downloaded assets list: " + e);
					downloadedCallback(null);
				}
			}
			catch (Exception error)
			{
				Log.Info("Error while downloading assets list" + error);
				downloadedCallback(null);
			}
		}

		public AssetEntry[] ParseJson(string jsonString)
		{
			// Convert
			var newEntries = new List<AssetEntry>();
			// Input that fails validation returns null, which DataObtained reports as a parse
			// failure.
			if (!JsonHelper.IsValidData(jsonString))
			{
				Log.Info("Invalid JSON data");
				return null;
			}
			var assetsList = JObject.Parse(jsonString);
			// The JSON object is keyed by graphic id, and each value is an array of [fileId, size,
			// md5, type, predownload flag]. For example, "12": [345, 1024, md5, 1, true] gives
			// graphicId 12, fileId 345, size 1024, type 1 and predownload true.
			foreach (var assetEntries in assetsList)
			{
				try
				{
					int graphicId = int.Parse(assetEntries.Key);
					var values = (JArray) assetEntries.Value;
					int fileId = int.Parse(values[0].ToString());
					int size = int.Parse(values[1].ToString());
					var md5 = MD5.FromString(values[2].ToString());
					int type = int.Parse(values[3].ToString());
					bool shouldBePredownloaded = bool.Parse(values[4].ToString());
					var entry = new AssetEntry(fileId, graphicId, size, md5, type, shouldBePredownloaded);
					newEntries.Add(entry);
				}
				catch (Exception e)
				{
					// A bad entry is logged and skipped, so one malformed asset does not fail the
					// whole list.
					Log.Warning("Error while parsing assets list json entry",
						"Data: " + assetEntries.Key + " : " + assetEntries.Value,
						" exception: " + e);
				}
			}
			Log.Info("Found: " + newEntries.Count + " assets entries");
			return newEntries.ToArray();
		}

		private AssetEntry[] DataDownloadedCallback(byte[] data)
		{
			string str = Encoding.UTF8.GetString(data);
			// The tail is built by reversing the string, so the last 50 characters are logged back
			// to front.
			Log.Info("Downloaded AssetsList JSON first and last 50 characters: '"
				+ new string(str.Take(50).ToArray()) + "..." + new string(str.Reverse().Take(50).ToArray()) + "'");
			return ParseJson(str);
		}
	}
}
