/*
 * Saves a StaticBuffer byte range as an asset, and clears local assets given an in-use list.
 */
namespace Tornelia.Stone.Resources.AssetsDownloading.Internal
{
	using Logging;

	internal interface IAssetsStorage
	{
		void SaveAsset(AssetBundleInfo info, Utils.StaticBuffer data, int dataStart, int dataEnd);

		AssetBundleInfo[] ClearLocalAssets(AssetEntry[] assetsInUse);
	}
}
