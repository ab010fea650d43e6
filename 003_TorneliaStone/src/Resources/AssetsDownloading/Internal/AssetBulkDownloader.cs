/*
 * Factory and contract for a bulk asset downloader built from AssetsBulkDownloader.Parameters.
 * StartDownloading returns a StoneAsyncOperation, progress arrives as an int through an event, and
 * the outcome is exposed as DownloadedEntries, HasFailed, IsFinished and DownloadingException.
 */
namespace Tornelia.Stone.Resources.AssetsDownloading.Internal
{
	using System;
	using System.Collections.ObjectModel;
	using Threading;
	using Network;

	internal interface IAssetsBulkDownloaderFactory
	{
		IAssetsBulkDownloader Construct(AssetsBulkDownloader.Parameters parameters);
	}

	internal interface IAssetsBulkDownloader
	{
		event Action<int> DownloadingProgressChanged;

		ReadOnlyCollection<AssetData> DownloadedEntries { get; }

		Exception DownloadingException { get; }

		bool HasFailed { get; }

		bool IsFinished { get; }

		StoneAsyncOperation StartDownloading();
	}
}
