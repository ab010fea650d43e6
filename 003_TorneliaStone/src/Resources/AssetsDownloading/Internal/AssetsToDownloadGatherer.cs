/*
 * Decides which remote entries must be downloaded now: only entries flagged for pre-downloading
 * whose graphic id is absent from the bundle infos that storage's ClearLocalAssets returns for
 * this list.
 */
using System.Collections.Generic;
using System.Linq;
using Tornelia.Stone.Logging;
using Zenject;

namespace Tornelia.Stone.Resources.AssetsDownloading.Internal
{
    internal class AssetsToDownloadGatherer : IAssetsToDownloadGatherer
    {
        [Inject]
        public AssetsToDownloadGatherer(IAssetsStorage storage)
        {
            _storage = storage;
        }

        public AssetEntry[] GetEntriesToDownload(AssetEntry[] remoteList)
        {
            AssetBundleInfo[] localAssetsBundleInfo = _storage.ClearLocalAssets(remoteList);

            Log.Info($"Local found assets count: {localAssetsBundleInfo.Length}");

            int predownloadedAssetCount = 0;
            List<AssetEntry> toDownload = new List<AssetEntry>();

            // A set of local graphic ids gives fast lookups and collapses duplicate ids. For
            // example, local ids {5, 7} and pre-download ids 5 and 9 leave only 9 to download.
            var localHashSet = new HashSet<int>(localAssetsBundleInfo.Select(x => x.GraphicsId));
            for (var i = 0; i < remoteList.Length; i++)
            {
                var entry = remoteList[i];
                if (!entry.ShouldBePredownloaded)
                {
                    // Entries that are not flagged for pre-downloading are neither counted nor
                    // downloaded here.
                    continue;
                }

                predownloadedAssetCount++;

                if (!localHashSet.Contains(entry.GraphicId))
                {
                    toDownload.Add(entry);
                }
            }

            Log.Info($"Entries on assets list: {remoteList.Length}. Should be pre-downloaded count: {predownloadedAssetCount}");
            Log.Info($"Assets to download count: {toDownload.Count}");

            return toDownload.ToArray();
        }

        private readonly IAssetsStorage _storage;
    }
}
