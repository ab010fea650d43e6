/*
 * Runs the asset download flow from the caller's side. It reads the asset list, converts
 * old-format bundles once, asks the gatherer which entries are missing, and starts a downloading
 * process configured from settings and the passed config. A coroutine, scheduled through the
 * Dispatcher, polls that process on each step and reports progress as downloaded bytes divided by
 * TotalPacksToDownloadBytes. It then reports either an internal error or installation completion.
 * GotAssetPacksOnceDelegate clears its subscribers after invoking them, so each subscription is
 * notified at most once.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using Tornelia.Stone.Logging;
using Tornelia.Stone.Resources.Internal;
using Tornelia.Stone.Threading;
using Tornelia.Stone.Utils;
using Zenject;

namespace Tornelia.Stone.Resources.AssetsDownloading.Internal
{
    internal class AssetsDownloadingManager
    {
        /// <summary>
        /// Set in DownloadAssets to the sum of the sizes of the entries to download. It is the
        /// divisor for the progress value in WaitForDownloadingFinished.
        /// </summary>
        public long TotalPacksToDownloadBytes { get; set; }

        [Inject]
        public AssetsDownloadingManager(
            IAssetsDownloadingProcessFactory assetsDownloadingProcessFactory,
            IAssetsListProcessor assetsListProcessor,
            ISharedObjects sharedObjects,
            Settings settings,
            IOldBundlesConverter oldBundlesConverter,
            ICouroutineRunner couroutineRunner,
            IAssetsToDownloadGatherer assetsGatherer)
        {
            _assetsDownloadingProcessFactory = assetsDownloadingProcessFactory;
            _assetsListProcessor = assetsListProcessor;
            _sharedObjects = sharedObjects;
            _settings = settings;
            _oldBundlesConverter = oldBundlesConverter;
            _couroutineRunner = couroutineRunner;
            _assetsGatherer = assetsGatherer;
        }

        public event Action<bool> GotAssetPacksOnceDelegate;

        private void TriggerGotAssetPacksOnce(bool success)
        {
            Log.Info("TriggerGotAssetPacksOnce success: " + success);

            if (GotAssetPacksOnceDelegate == null)
            {
                return;
            }

            GotAssetPacksOnceDelegate(success);
            // Clearing the delegate after invocation drops all current subscribers, so a later
            // call does nothing until someone subscribes again.
            GotAssetPacksOnceDelegate = null;
        }

        public void DownloadAssets(Action<int> onNoPacksToDownload, PackDownloadingCallbacks callbacks, AssetsDownloadingConfig config)
        {
            AssetEntry[] assets = _assetsListProcessor.GetList();

            // Conversion runs before gathering, so any bundle it moves is already in storage when
            // the gatherer inspects the local assets.
            ConvertOldBundles(assets);

            var stopWatch = Stopwatch.StartNew();
            AssetEntry[] entriesToDownload = _assetsGatherer.GetEntriesToDownload(assets);
            stopWatch.Stop();

            Log.Info($"GetEntriesToDownload took: {stopWatch.ElapsedMilliseconds}");

            if (entriesToDownload.Length == 0)
            {
                // Despite its name, onNoPacksToDownload is given the entry count: 0 here, or the
                // real count further down.
                onNoPacksToDownload(0);
                TriggerGotAssetPacksOnce(true);
                return;
            }

            TotalPacksToDownloadBytes = entriesToDownload.Sum(x => x.Size);

            Log.Info($"Total assets bytes to download: {TotalPacksToDownloadBytes}");

            Log.Info($"Starting downloading assets, count: {entriesToDownload.Length}");

            onNoPacksToDownload(entriesToDownload.Length);

            var parameters = new AssetsDownloadingProcess.Parameters
            {
                AssetDownloadUri = _settings.AssetsDownloadURI.Get(),
                AssetsToDownload = entriesToDownload.ToList().AsReadOnly(),
                MaxConcurrentDownloads = config.MaxParallelDownloadingJobs,
                DownloadingMemoryBudget = config.AssetsDownloadingMemoryBudget
            };

            _downloadingProcess = _assetsDownloadingProcessFactory.Construct(parameters);

            _downloadingProcess.StartDownloading();

            // The coroutine is started through Dispatcher.InvokeAsync rather than run directly
            // from this method.
            Dispatcher.InvokeAsync(() => { _couroutineRunner.Run(WaitForDownloadingFinished(_downloadingProcess, callbacks)); });
        }

        private IEnumerator WaitForDownloadingFinished(IAssetsDownloadingProcess process, PackDownloadingCallbacks callbacks)
        {
            while (!process.IsFinished)
            {
                // Progress is a fraction between 0 and 1. For example, 300 of 1200 bytes gives
                // 0.25.
                float progress = (float)process.CalculateDownloadedBytes() / TotalPacksToDownloadBytes;
                callbacks.OnDownloadingProgress(progress);
                yield return null;
            }

            // On error, an internal error is reported and subscribers receive false. The
            // installation callbacks are not called.
            if (process.HasErrors)
            {
                string reason = $"{process.Exception}";
                Log.Info("Fatal error while downloading assets exception: " + reason);

                _sharedObjects.OnInternalError("Fatal error while downloading assets");
                TriggerGotAssetPacksOnce(false);
                yield break;
            }

            // Installation is reported as started and immediately complete at 1, and only then are
            // subscribers notified of success.
            callbacks.OnInstallationStarted();
            callbacks.OnInstallationProgress(1);

            TriggerGotAssetPacksOnce(true);
        }

        public void AbortDownloading()
        {
            try
            {
                // If DownloadAssets never created a process, the null-conditional call makes this
                // a no-op. Any exception from Abort is logged rather than rethrown.
                _downloadingProcess?.Abort();
            }
            catch (Exception e)
            {
                Log.Info($"Exception while trying to abort downloading process: {e}");
            }
        }

        private void ConvertOldBundles(AssetEntry[] assetsInUse)
        {
            try
            {
                // The flag is stored only when the converter returns a list. The converter returns
                // null when it finds no old bundles, so in that case, or after an exception, the
                // scan repeats on the next call.
                if (!_settings.WereOldBundlesConverted.Get())
                {
                    var validationResult = _oldBundlesConverter.ConvertOldBundles(assetsInUse);
                    if (validationResult != null)
                    {
                        Log.Info($"Total of: {validationResult.Count} old bundles were converted");
                        _settings.WereOldBundlesConverted.Set(true);
                        _settings.Store();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Exception while converting old bundles", e);
            }
        }

        private readonly IOldBundlesConverter _oldBundlesConverter;
        private readonly ICouroutineRunner _couroutineRunner;
        private readonly IAssetsToDownloadGatherer _assetsGatherer;
        private readonly IAssetsDownloadingProcessFactory _assetsDownloadingProcessFactory;
        private readonly IAssetsListProcessor _assetsListProcessor;
        private readonly ISharedObjects _sharedObjects;
        private readonly Settings _settings;
        /// <summary>
        /// Assigned only when DownloadAssets finds entries to download.
        /// </summary>
        private IAssetsDownloadingProcess _downloadingProcess;
    }
}
