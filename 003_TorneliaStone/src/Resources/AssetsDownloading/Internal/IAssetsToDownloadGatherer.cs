namespace Tornelia.Stone.Resources.AssetsDownloading.Internal
{
	using Logging;

	/// <summary>
	///     Decides which assets requires to be downloaded or updated
	///     And returns resulting list.
	///     It does not calculates CRC for local assets
	/// </summary>
	internal interface IAssetsToDownloadGatherer
	{
		AssetEntry[] GetEntriesToDownload(AssetEntry[] remoteList);
	}
}
