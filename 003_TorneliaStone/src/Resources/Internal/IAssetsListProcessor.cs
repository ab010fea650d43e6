/*
 * Disposable handler of the assets list. DownloadAssetsList, CheckForUpdates and
 * IsAssetsUpdateRequired take a CRC string, several properties report list state, and GetList,
 * GetTotalCount and GetGraphics read entries.
 */
namespace Tornelia.Stone.Resources.Internal
{
	using System;
	using AssetsDownloading;
	using AssetsDownloading.Internal;

	internal interface IAssetsListProcessor : IDisposable
	{
		event Action<bool> GotAssetsListOnceDelegate;

		bool HasDownloadedList { get; }

		string DownloadedListCRC { get; }

		bool WasListUpdated { get; }

		void DownloadAssetsList(string newAssetsCRC);

		int GetTotalCount();

		AssetEntry GetGraphics(int id);

		AssetEntry[] GetList();

		void CheckForUpdates(Action<bool> triggerOnce, string newAssetsCRC, bool forced);

		bool IsAssetsUpdateRequired(string newAssetsCRC);
	}
}
