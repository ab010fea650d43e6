/*
 * Front end for asset bundle and asset pack handling: it builds one SharedObjects from a Config
 * and forwards most calls and event subscriptions to its parts (BundleManager, ListProcessor,
 * AssetsDownloadingManager, Remote, Tracker, Storage). The constructor initialises those objects,
 * wires them with three error handlers and clears Unity's cache. Each handler resets the bundle
 * manager, raises the Config alert, reloads and rewires the shared objects with the same handlers.
 * Static members hold global switches and a thread-safe count of bundles being loaded.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Tornelia.Stone.Logging;
using Tornelia.Stone.Network;
using Tornelia.Stone.Resources.Internal;
using Tornelia.Stone.Threading;
using Tornelia.Stone.Utils;
using UnityEngine;

namespace Tornelia.Stone.Resources
{
    public class ResourcesManager
    {
        /// <summary>
        /// Gates the static Log helper; debug messages are dropped while this is false.
        /// </summary>
        public static bool LoggingEnabled;
        public static double MaxBundlePauseTime = 1.0;
        public static bool IsBundleLoadingPaused;
        public static bool ResetWaitTime;
        /// <summary>
        /// Changed only through Interlocked in StartLoadingAssetBundle and EndLoadingAssetBundle,
        /// so concurrent loads keep an exact count.
        /// </summary>
        private static int _loadingBundlesCount = 0;

        public static bool TextureLoadingEnabled = true;

        public static int LoadingAssetBundlesCount => _loadingBundlesCount;
        public static bool CollectPngTimes = false;
        public static double PngTimes = 0.0;

        /// <summary>
        /// Holds all collaborators; the error handlers keep this same instance and rewire it
        /// instead of replacing it.
        /// </summary>
        private readonly SharedObjects _shared;

        /// <summary>
        /// Subscriptions go straight to the tracker, so a handler stays attached to the tracker
        /// instance it was added to.
        /// </summary>
        public event Action<int> DownloadsLeftDelegate
        {
            add => _shared.Tracker.OnDownloadsLeft += value;
            remove => _shared.Tracker.OnDownloadsLeft -= value;
        }

        public event Action<float> TotalProgressDelegate
        {
            add => _shared.Tracker.TotalProgressDelegate += value;
            remove => _shared.Tracker.TotalProgressDelegate -= value;
        }

        public event Action<HTTPResponseInfo> OnHTTPResponse
        {
            add => _shared.Remote.OnHTTPResponse += value;
            remove => _shared.Remote.OnHTTPResponse -= value;
        }

        /// <summary>
        /// Initialize runs before RecreadeShared so the objects exist before the error handlers are
        /// wired to them.
        /// </summary>
        public ResourcesManager(Config config)
        {
            _shared = new SharedObjects {Config = config};
            _shared.Initialize();
            RecreadeShared(_shared);
            Caching.ClearCache();
        }

        #region setup

        /// <summary>
        /// The host and platform are written both to the session config and to the shared fields,
        /// so both stay in step.
        /// </summary>
        public void Setup(string hostUri, string platform)
        {
            _shared.SessionConfig.HostUri = hostUri;
            _shared.SessionConfig.Platform = platform;

            _shared.HostURI = hostUri;
            _shared.Platform = platform;

            Log("=== ASSET BUNDLE DOWNLOADER | SETUP:\nHOST URI: ", _shared.HostURI,
                "\nCURRENT ASSET PACKS ID: ", Settings.Instance.NewAssetsCRC.Get());
        }

        public long TotalPacksToDownloadBytes
        {
            get => _shared.AssetsDownloadingManager.TotalPacksToDownloadBytes;
            set => _shared.AssetsDownloadingManager.TotalPacksToDownloadBytes = value;
        }
        #endregion

        public void GetAssetBundle(int id, LoadAssetDelegate onLoad = null, Action<float> onProgress = null)
        {
            GetAssetBundle(GetAssetBundleInfo(id), onLoad, onProgress);
        }

        public void GetAssetBundle(AssetBundleInfo info, LoadAssetDelegate onLoad, Action<float> onProgress = null)
        {
            // A null info still invokes onLoad, with a null result and an empty action, so the
            // caller's callback runs rather than waiting forever.
            if (info == null)
            {
                Logging.Log.Error("Could not GetAssetBundle: info cannot be null");
                onLoad?.Invoke(null, () => { });
                return;
            }
            _shared.BundleManager.GetAssetBundle(info, onLoad, onProgress, 0);
        }

        public List<ResourceInfo> GetAssetsInUse()
        {
            // Returns null when the shared objects or bundle manager are missing.
            return _shared?.BundleManager?.GetAssetsInUse();
        }

        public int AssetsInUseCount()
        {
            return _shared?.BundleManager?.AssetsInUseCount() ?? 0;
        }

        public void CheckForAssetsListUpdates(Action<bool> triggerOnce, string newAssetsCRC, bool forced)
        {
            _shared.ListProcessor.CheckForUpdates(triggerOnce, newAssetsCRC, forced);
        }

        public bool IsAssetsUpdateRequired(string newAssetsCRC)
        {
            return _shared.ListProcessor.IsAssetsUpdateRequired(newAssetsCRC);
        }

        public AssetBundleInfo GetAssetBundleInfo(int id)
        {
            return _shared.BundleManager.GetAssetBundleInfo(id);
        }

        public int GetTotalCount()
        {
            return _shared.ListProcessor?.GetTotalCount() ?? 0;
        }

        public void StartMeasureProgress()
        {
            _shared.Tracker.StartMeasureProgress();
        }

        /// <summary>
        /// Only sets the Remote flag; ResumeDownload also tells the bundle manager to continue.
        /// </summary>
        public void PauseDownload()
        {
            _shared.Remote.IsPaused = true;
        }
        public void ResumeDownload()
        {
            _shared.Remote.IsPaused = false;
            _shared.BundleManager.ResumeDownload();
        }

        public void DownloadAssetsList(Action<bool> triggerOnce, string newAssetsCRC)
        {
            // The callback is subscribed before the download starts, so it is in place before any
            // result is reported.
            _shared.ListProcessor.GotAssetsListOnceDelegate += triggerOnce;
            _shared.ListProcessor.DownloadAssetsList(newAssetsCRC);
        }

        public void OnAssetPacksDownloadedOnce(Action<bool> onDownloaded)
        {
            _shared.AssetsDownloadingManager.GotAssetPacksOnceDelegate += onDownloaded;
        }

        public void DownloadAssetPacks(Action<int> onNoPacksToDownload, PackDownloadingCallbacks callbacks,
            Action<bool> onLoad, AssetsDownloadingConfig config)
        {
            // Registers onLoad before starting, so a quick completion still reaches it.
            OnAssetPacksDownloadedOnce(onLoad);
            _shared.AssetsDownloadingManager.DownloadAssets(onNoPacksToDownload, callbacks, config);
        }

        public void AbortDownloading()
        {
            _shared.AssetsDownloadingManager.AbortDownloading();
        }

        public bool IsDownloading()
        {
            return _shared.Remote.IsCurrentlyDownloading;
        }

        public int GetAllCount()
        {
            return _shared.BundleManager.GetAllCount();
        }

        public int GetCurrentlyDownloadingCount()
        {
            return _shared.BundleManager.GetCurrentlyDownloadingCount();
        }

        public int TotalPriorityQueuedCount()
        {
            return _shared.BundleManager.TotalPriorityQueuedCount();
        }

        public bool HasCachedAssetBundle(int id)
        {
            return _shared.BundleManager.HasCachedAssetBundle(id);
        }

        public bool HasCachedAssetBundle(AssetBundleInfo info)
        {
            return _shared.BundleManager.HasCachedAssetBundle(info);
        }

        /// <summary>
        /// Clears the settings, then local storage, then Unity's cache; the result is
        /// Caching.ClearCache's result.
        /// </summary>
        public bool CleanCache()
        {
            Settings.Instance.Clear();
            _shared.Storage.Cleanup();
            return Caching.ClearCache();
        }

        /// <summary>
        /// Recovery order: reset loading, log, alert with the message and URI, reload, then rewire
        /// the handlers onto the shared objects.
        /// </summary>
        private void OnRemoteError(RemoteDataProvider.DownloadException downloadError)
        {
            _shared.BundleManager.Reset();
            Logging.Log.Error(downloadError.ToString());
            string shortened = downloadError.Message + "\n" + downloadError.Uri;
            _shared.Config.OnShowAlertAndReload?.Invoke(shortened);
            _shared.OnReload();
            RecreadeShared(_shared);
        }

        private void OnInternalError(string error)
        {
            _shared.BundleManager.Reset();
            // The reset happens at once, while logging, the alert, reload and rewiring are posted
            // through Dispatcher.InvokeAsync.
            Dispatcher.InvokeAsync(() =>
            {
                Logging.Log.Message(MessageType.Error, error);
                _shared.Config.OnShowAlertAndReload?.Invoke(error);
                _shared.OnReload();
                RecreadeShared(_shared);
            });
        }

        private void OnLocalError(string error)
        {
            _shared.BundleManager.Reset();
            Logging.Log.Info("Local error occured: ", error);
            _shared.Config.OnShowAlertAndReload?.Invoke(error);
            _shared.OnReload();
            RecreadeShared(_shared);
        }

        private void RecreadeShared(SharedObjects shared)
        {
            shared.Recreate(OnRemoteError, OnInternalError, OnLocalError);
        }

        public void OnApplicationQuit()
        {
            _shared.OnApplicationQuit();
            // A full fence after shutdown so writes made during OnApplicationQuit are visible to
            // other threads.
            Thread.MemoryBarrier();
        }

        public class Config
        {
            public Action<string> OnShowAlertAndReload;
            public string GraphicsQualityName;
            public string PlatformName;
            public ITimestampGenerator Timestamper;
            public LoadAssetBundle AlternativeBundleLoading;
            public RefreshAssetsList RefreshAssetsList;
            /// <summary>
            /// Both concurrency limits default to one download at a time.
            /// </summary>
            public int MaxConcurrentDownloads = 1;
            public int MaxConcurrentPacksDownloads = 1;
            public bool ProduceThreadedCallStacks = true;
        }

        public static void StartLoadingAssetBundle()
        {
            Interlocked.Increment(ref _loadingBundlesCount);
        }

        public static void EndLoadingAssetBundle()
        {
            Interlocked.Decrement(ref _loadingBundlesCount);
        }

        public static void Log(params object[] message)
        {
            if (!LoggingEnabled)
            {
                return;
            }
            Logging.Log.Message(MessageType.Debug, message);
        }

        /// <summary>
        /// Signature of AlternativeBundleLoading in Config: it takes a bundle, a result callback
        /// and an optional progress callback, and returns a bool.
        /// </summary>
        public delegate bool LoadAssetBundle(AssetBundleInfo bundle,
            Action<ResourceInfo> callback, Action<float> progress = null);

        public delegate void RefreshAssetsList(Action finished);

        /// <summary>
        /// Static and settable from outside; nothing in this class reads or writes it.
        /// </summary>
        public static IContainer Container { get; set; }

        public void Tick()
        {
            // Null-conditional calls make ticking a no-op while the shared objects or bundle
            // manager are missing.
            _shared?.BundleManager?.Tick();
        }
    }
}
