/*
 * Creates AssetsBulkDownloader instances that all share the injected remote data provider and
 * background worker. Only the Parameters passed to Construct differ per call, and each returned
 * downloader has not yet been started.
 */
using Tornelia.Stone.Resources.Internal;
using Tornelia.Stone.Threading;
using Zenject;

namespace Tornelia.Stone.Resources.AssetsDownloading.Internal
{
    internal class AssetsBulkDownloaderFactory : IAssetsBulkDownloaderFactory
    {
        [Inject]
        public AssetsBulkDownloaderFactory(IRemoteDataProvider remoteDataProvider, IBackgroundWorker backgroundWorker)
        {
            _remoteDataProvider = remoteDataProvider;
            _backgroundWorker = backgroundWorker;
        }

        public IAssetsBulkDownloader Construct(AssetsBulkDownloader.Parameters parameters)
        {
            return new AssetsBulkDownloader(_remoteDataProvider, _backgroundWorker, parameters);
        }

        private readonly IRemoteDataProvider _remoteDataProvider;
        private readonly IBackgroundWorker _backgroundWorker;
    }
}
