/*
 * Writes one validated asset slice to storage. The parent entry is turned into its current bundle
 * info, and the buffer range from StartOffet to EndOffset is handed to the storage.
 */
using System;
using Tornelia.Stone.Utils;
using Zenject;

namespace Tornelia.Stone.Resources.AssetsDownloading.Internal
{
    internal class AssetsSaver
    {
        [Inject]
        public AssetsSaver(IAssetsStorage assetsStorage)
        {
            _assetsStorage = assetsStorage;
        }

        public void Save(AssetData assetData, StaticBufferRef staticBuffer)
        {
            AssetBundleInfo bundleInfo = assetData.ParentEntry.ToCurrentBundleInfo();
            _assetsStorage.SaveAsset(bundleInfo, staticBuffer.Buffer, assetData.StartOffet, assetData.EndOffset);
        }

        private readonly IAssetsStorage _assetsStorage;
    }
}
