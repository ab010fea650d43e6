/*
 * Creates asset downloading processes by combining per-call parameters with the background worker,
 * saver, bulk-downloader factory and settings that Zenject injects once into this factory.
 */
using Tornelia.Stone.Threading;
using Tornelia.Stone.Utils;
using Zenject;

namespace Tornelia.Stone.Resources.AssetsDownloading.Internal
{
    internal class AssetsDownloadingProcessFactory : IAssetsDownloadingProcessFactory
    {
        private readonly IBackgroundWorker _backgroundWorker;
        private readonly AssetsSaver _saver;
        private readonly IAssetsBulkDownloaderFactory _assetsBuildDownloaderFactory;
        private readonly Settings _settings;

        [Inject]
        public AssetsDownloadingProcessFactory(IBackgroundWorker backgroundWorker, AssetsSaver saver, IAssetsBulkDownloaderFactory downloaderFactory, Settings settings)
        {
            _backgroundWorker     = backgroundWorker;
            _saver                = saver;
            _assetsBuildDownloaderFactory = downloaderFactory;
            _settings = settings;
        }

        /// <summary>
        /// Each call builds a new AssetsDownloadingProcess, and every process this factory makes
        /// gets the same injected service instances.
        /// </summary>
        public IAssetsDownloadingProcess Construct(AssetsDownloadingProcess.Parameters parameters)
        {
            return new AssetsDownloadingProcess(_backgroundWorker, _assetsBuildDownloaderFactory, _saver,_settings, parameters);
        }
    }
}
