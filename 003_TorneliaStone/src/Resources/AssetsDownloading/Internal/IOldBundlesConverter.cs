namespace Tornelia.Stone.Resources.AssetsDownloading.Internal
{
	using System.Collections.Generic;

	/// <summary>
	///     There are used to be old bundles to stored offline bundles.
	///     They are converted to AssetBundle and DataBundle.
	/// </summary>
	internal interface IOldBundlesConverter
	{
		List<AssetBundleInfo> ConvertOldBundles(AssetEntry[] newAssetsList);
	}
}
