/*
 * Loads asset bundles and PNG textures by graphics id, and shares one loaded resource among all
 * callers that ask for the same id. GetAssetBundle answers from _assetsInUse when the id is
 * already loaded. Otherwise it merges the request into a queued or in-flight AssetBundleRef, and
 * DownloadNextAsset starts LoadAssetBundle coroutines up to the configured concurrency. Each
 * coroutine gets the data from an alternative loader, from local storage or from a single-bundle
 * download, and ProcessData then picks the texture loader or the bundle loader. Callers receive an
 * action that lowers the resource's waiting count, Tick drops the resources whose TryUnload
 * succeeds, and failed loads delete the stored file and retry within fixed limits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Tornelia.Stone.Extensions;
using Tornelia.Stone.Logging;
using Tornelia.Stone.Resources.AssetsDownloading;
using Tornelia.Stone.Resources.AssetsDownloading.Internal;
using Tornelia.Stone.Threading;
using Tornelia.Stone.Utils;
using UnityEngine;
using Zenject;
using Object = UnityEngine.Object;
using Time = Tornelia.Stone.Utils.Time;

namespace Tornelia.Stone.Resources.Internal
{
    internal class AssetBundleManager : IDisposable
    {
        /// <summary>
        /// Capacity of the StaticBuffer created for each single-bundle download attempt. After a
        /// successful download it holds the bytes that are both saved and loaded.
        /// </summary>
        public const int DEFAULT_BUNDLE_BUFFER_SIZE = 512 * 1024;
        /// <summary>
        /// GetAssetBundle gives up with a null result once a call arrives with this tryCount. Calls
        /// with tryCount 0 through 9 therefore make at most ten load attempts for one request.
        /// </summary>
        public const int BUNDLE_LOAD_MAX_TRIES = 10;
        /// <summary>
        /// Used in two places. DownloadSingleBundle runs with retryCount 0 to 5, which is six
        /// download attempts. In GetAssetBundle, the failure of the attempt with tryCount 5 waits 5
        /// seconds before the next attempt.
        /// </summary>
        public const int SINGLE_BUNDLE_DOWNLOAD_RETRIES = 5;

        private SharedObjects _shared;
        private readonly AssetsSaver _assetsSaver;
        private readonly Settings _settings;
        private readonly IAssetsListProcessor _assetsListProcessor;

        /// <summary>
        /// Requests not yet started, with one AssetBundleRef per graphics id. SetAssetBundleRef
        /// keeps refs for already stored bundles ahead of refs that need a download.
        /// </summary>
        private readonly ConcurrentQueue<AssetBundleRef> _toLoadPriority = new ConcurrentQueue<AssetBundleRef>();
        /// <summary>
        /// Refs whose LoadAssetBundle coroutine is running. DownloadNextAsset keeps its Count below
        /// Config.MaxConcurrentDownloads before adding, and LoadAssetBundle removes a ref when its
        /// load ends, whether it succeeded or failed.
        /// </summary>
        private readonly List<AssetBundleRef> _downloadingBundleRef = new List<AssetBundleRef>();

        /// <summary>
        /// Loaded resources keyed by graphics id. An entry stays until Tick sees TryUnload succeed,
        /// Reset clears the dictionary, a failed reload through onLoadSecure removes it, or
        /// UnloadUsedAsset finds it null.
        /// </summary>
        private readonly Dictionary<int, ResourceInfo> _assetsInUse = new Dictionary<int, ResourceInfo>();
        /// <summary>
        /// Keys collected during Tick, so that entries are removed only after the loop over the
        /// dictionary has finished.
        /// </summary>
        private readonly List<int> _assetsToRemove = new List<int>();
        /// <summary>
        /// Returns a new list, so callers cannot change the dictionary through it.
        /// </summary>
        public List<ResourceInfo> GetAssetsInUse() => new List<ResourceInfo>(_assetsInUse.Values);

        public int AssetsInUseCount() => _assetsInUse.Count;

        [Inject]
        public AssetBundleManager(SharedObjects shared, AssetsSaver assetsSaver, Settings settings, IAssetsListProcessor assetsListProcessor)
        {
            _shared = shared;
            _assetsSaver = assetsSaver;
            _settings = settings;
            _assetsListProcessor = assetsListProcessor;
        }

        public void Dispose()
        {
            // With _shared set to null, DownloadNextAsset refuses to start new loads and pending
            // DownloadSingleBundle completions return early, because both check _shared for null.
            _shared = null;
        }

        #region Load Routines

        /// <summary>
        /// Asks each in-use resource to unload. Keys of the resources that did unload are gathered
        /// first and removed afterwards, so the dictionary is not modified while it is being
        /// enumerated.
        /// </summary>
        public void Tick()
        {
            _assetsToRemove.Clear();

            foreach (var asset in _assetsInUse.Each())
            {
                if (asset.Value.TryUnload())
                {
                    _assetsToRemove.Add(asset.Key);
                }
            }

            for (var i = 0; i < _assetsToRemove.Count; i++)
            {
                _assetsInUse.Remove(_assetsToRemove[i]);
            }
        }

        /// <summary>
        /// tryCount counts earlier failed attempts for this request and is raised only by the retry
        /// inside onLoadSecure, so outside callers leave it at 0. When the request is given up,
        /// onLoad receives null and an empty action, and progress is reported as 1.
        /// </summary>
        public void GetAssetBundle(AssetBundleInfo info, LoadAssetDelegate onLoad, Action<float> onProgress = null, int tryCount = 0)
        {
            if (info == null)
            {
                Log.Error("AssetBundleInfo 'info' is null");
                onProgress?.Invoke(1f);
                onLoad?.Invoke(null, () => { });
                return;
            }

            var gid = info.GraphicsId;

            // Wraps the caller's callback. A loaded resource passes straight through. A missing or
            // unloaded resource is treated as a broken bundle: the wrapper drops it and its stored
            // file, then reissues the whole request with a higher tryCount.
            LoadAssetDelegate onLoadSecure = (resourceInfo, action) =>
            {
                if (resourceInfo != null && resourceInfo.IsLoaded)
                {
                    onLoad?.Invoke(resourceInfo, action);
                    return;
                }

                // Removing the stale in-use entry keeps the retry from being answered again with
                // the same unloaded resource from _assetsInUse.
                if (_assetsInUse.TryGetValue(gid, out var usedResource))
                {
                    if (usedResource != null)
                    {
                        usedResource.UnloadImmediate();
                        _assetsInUse.Remove(gid);
                    }
                }

                var bundlePath = info.FileName;

                // Deleting the stored file makes the next attempt go through Acquire to a fresh
                // download instead of reading the same bytes again.
                if (_shared.Storage.DeleteData(bundlePath))
                {
                    Log.Info("Broken asset bundle removed", " Path: ", bundlePath);
                }
                else if (_shared.Storage.HasData(bundlePath))
                {
                    Log.Info("Could not remove broken asset bundle: it does not exist", " Path: " + bundlePath);
                }
                else
                {
                    Log.Info("Could not remove broken asset bundle", " Path: " + bundlePath);
                }

                // ++tryCount changes the captured parameter, so the reissued call sees one more.
                // Trace: attempt 0 fails and the request is reissued with 1, and so on, until the
                // call with 10 is failed by the check further down.
                Action retry = () =>
                {
                    Dispatcher.InvokeAsync(() => GetAssetBundle(info, onLoad, onProgress, ++tryCount));
                };

                //retry after 5 sec
                if (tryCount == SINGLE_BUNDLE_DOWNLOAD_RETRIES)
                {
                    Log.Info("Retrying to GetAssetBundle after 5 sec...");

                    // The 5-second pause runs inside Future.Process. The retry then goes back
                    // through Dispatcher.InvokeAsync like every other retry.
                    Future.Process(() =>
                    {
                        Thread.Sleep(5 * 1000);
                        retry();
                    });

                    return;
                }

                retry();
            };

            // This check runs before any lookup or queueing, so a request that has used up its
            // retries is failed even if the id has since been loaded.
            if (tryCount >= BUNDLE_LOAD_MAX_TRIES)
            {
                Log.Error("Bundle loading failed after too many retries", " Graphics id: ", info.GraphicsId);
                onProgress?.Invoke(1f);
                onLoad?.Invoke(null, () => { });
                return;
            }

            ResourcesManager.Log("=== ASSET BUNDLE DOWNLOADER | DOWNLOAD ASSET BUNDLE: ", info.GraphicsId);
            AssetProfiler.Mark(info.GraphicsId, "Initial Request for bundle"); 

            // When the id is already loaded, the waiting count is raised here and the action
            // handed to the caller lowers it again through UnloadUsedAsset. If the stored resource
            // is not loaded, onLoadSecure sends the request into the retry path.
            if (_assetsInUse.TryGetValue(info.GraphicsId, out var resource))
            {
                onProgress?.Invoke(1f);
                resource.WaitingToLoadCount++;
                onLoadSecure(resource, () => UnloadUsedAsset(gid));

                _shared.Tracker.CalculateTotalAssetsProgress();
                ResourcesManager.Log("=== ASSET BUNDLE DOWNLOADER | GOT ALREADY LOADED ASSET BUNDLE: ", info.GraphicsId);
                AssetProfiler.Mark(info.GraphicsId, "Asset already in use"); 
                return;
            }

            AssetProfiler.Mark(info.GraphicsId, $"Adding asset do download queue. ID: {info.GraphicsId}"); 
            // Merges the request with any ref for the same id, or queues a new ref, and then tries
            // to start one load.
            AddAssetBundleToDownloadQueue(info, onLoadSecure, onProgress);
        }

        /// <summary>
        /// Id 0 returns null without further action. An id that is missing from the list resets the
        /// whole manager, which drops queued requests and unloads every in-use resource, and then
        /// asks Config to alert and reload. Callers get null in both cases.
        /// </summary>
        public AssetBundleInfo GetAssetBundleInfo(int id)
        {
            if (id == 0)
            {
                Log.Info("trying to get asset bundle with id: ", id);
                return null;
            }

            var entry = _shared.ListProcessor.GetGraphics(id);

            if (entry == null)
            {
                Log.Info("ListProcessor HasDownloadedList: " + _shared.ListProcessor.HasDownloadedList);
                Log.Info("ListProcessor Count: " + _shared.ListProcessor.GetTotalCount());
                Log.Error("no graphics in asset bundle downloader", "graphics id: ", id);

                if (_shared.Config == null)
                {
                    Log.Error("_shared.Config is null and can't show alert because of it");
                }

                Reset();
                _shared.Config?.OnShowAlertAndReload?.Invoke("missing graphic info " + id);

                return null;
            }

            return entry.ToCurrentBundleInfo();
        }

        public int GetCurrentlyDownloadingCount() => _downloadingBundleRef.Count;

        public int TotalPriorityQueuedCount() => _toLoadPriority.Count;

        /// <summary>
        /// Counts pending work by graphics id, not by caller, because requests for one id share a
        /// single ref.
        /// </summary>
        public int GetAllCount() => GetCurrentlyDownloadingCount() + TotalPriorityQueuedCount();

        /// <summary>
        /// index is a position in the in-flight list, which shifts as loads finish. An index
        /// outside the list reads as 0.
        /// </summary>
        public float GetBundleDownloadProgress(int index)
        {
            if (index < 0 || index >= _downloadingBundleRef.Count)
            {
                return 0f;
            }

            return _downloadingBundleRef[index].DownloadProgress;
        }

        /// <summary>
        /// Starts loads until DownloadNextAsset refuses. For example, with a cap of 4, one load
        /// running and five queued, three loads start and two refs stay queued.
        /// </summary>
        public void ResumeDownload()
        {
            while (DownloadNextAsset())
            {
            }
        }

        /// <summary>
        /// Queued requests are dropped without their callbacks being called. Coroutines that are
        /// already running keep going, and when they finish, their removal from the cleared list
        /// finds nothing.
        /// </summary>
        public void Reset()
        {
            _toLoadPriority.Clear();

            _shared.Tracker?.ResetTotalProgress();

            _downloadingBundleRef.Clear();

            foreach (var asset in _assetsInUse.Each())
            {
                asset.Value?.UnloadImmediate();
            }

            _assetsInUse.Clear();
        }

        public bool HasCachedAssetBundle(int id) => HasCachedAssetBundle(GetAssetBundleInfo(id));

        /// <summary>
        /// Only checks that storage holds the file, not that the file will load. A null info counts
        /// as not cached.
        /// </summary>
        public bool HasCachedAssetBundle(AssetBundleInfo info)
        {
            return info != null && _shared.Storage.HasData(info.FileName);
        }

        /// <summary>
        /// The PNG file signature starts with one non-ASCII byte followed by the letters PNG, so
        /// the last three characters of the four decoded bytes are compared. Data shorter than four
        /// bytes, or texture loading being disabled, sends the data to the bundle loader.
        /// </summary>
        private static bool IsPngFile(byte[] data)
        {
            if (!ResourcesManager.TextureLoadingEnabled || data == null || data.Length < 4)
            {
                return false;
            }

            var buf = new[] {data[0], data[1], data[2], data[3]};
            var hdr = Encoding.ASCII.GetString(buf);

            return !string.IsNullOrEmpty(hdr) && hdr.ToLower().EndsWith("png");
        }

        /// <summary>
        /// Reads only the four header bytes. FileShare.ReadWrite lets the file be opened while
        /// another stream has it open for writing. Any exception counts as not PNG, and the time
        /// spent is added to PngTimes only when CollectPngTimes is set.
        /// </summary>
        private static bool IsPngFile(string path)
        {
            if (!ResourcesManager.TextureLoadingEnabled || string.IsNullOrEmpty(path))
            {
                return false;
            }

            var data = new byte[4];

            try
            {
                var stopwatch = ResourcesManager.CollectPngTimes ? Stopwatch.StartNew() : null;

                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    stream.Read(data, 0, 4);
                }

                if (stopwatch != null)
                {
                    stopwatch.Stop();
                    ResourcesManager.PngTimes += stopwatch.Elapsed.TotalMilliseconds;
                }
            }
            catch (Exception ex)
            {
                Log.Warning("checking asset data type failed", ex.Message);
                return false;
            }

            return IsPngFile(data);
        }

        /// <summary>
        /// The byte form is used after a fresh download, when the data is already in memory. The
        /// result reaches the callback later, from the coroutine.
        /// </summary>
        private void ProcessData(byte[] data, Action<ResourceInfo> callback, int graphicID)
        {
            if (callback == null)
            {
                _shared.OnInternalError?.Invoke("callback is null");
                return;
            }

            AssetProfiler.Mark(graphicID, "Assetbundle loaded from files"); 
            CoroutineRunner.Run(IsPngFile(data) ? AsyncLoadTexture(data, callback, graphicID) : AsyncLoadFromMemory(data, callback, graphicID));
        }

        /// <summary>
        /// The path form is used for bundles already in storage. AssetBundle.LoadFromFileAsync then
        /// reads the file itself instead of this code loading all of its bytes.
        /// </summary>
        private void ProcessData(string path, Action<ResourceInfo> callback, int graphicId)
        {
            if (callback == null)
            {
                _shared.OnInternalError?.Invoke("callback is null");
                return;
            }

            AssetProfiler.Mark(graphicId, "Assetbundle loaded from files"); 
            CoroutineRunner.Run(IsPngFile(path) ? AsyncLoadTexture(path, callback, graphicId) : AsyncLoadFromFile(path, callback, graphicId));
        }

        /// <summary>
        /// Yields once per frame while bundle loading is paused, but never longer than
        /// MaxBundlePauseTime, which is restarted whenever ResetWaitTime is set. For example, with
        /// a limit of 3 and a pause that lasts 5 seconds, loading resumes after about 3 seconds.
        /// </summary>
        private IEnumerator WaitBeforeLoad()
        {
            var startWait = Time.SecondsSinceStartup;

            while (ResourcesManager.IsBundleLoadingPaused)
            {
                if (ResourcesManager.ResetWaitTime)
                {
                    startWait = Time.SecondsSinceStartup;
                }

                var writeTime = Time.SecondsSinceStartup - startWait;

                if (writeTime > ResourcesManager.MaxBundlePauseTime)
                {
                    Log.StatWithoutLogs("waiting too long for clean...", "wait time: ", writeTime);
                    break;
                }

                yield return null;
            }
        }

        /// <summary>
        /// The whole file is read when the coroutine starts, before the pause wait in the overload
        /// it hands the data to.
        /// </summary>
        private IEnumerator AsyncLoadTexture(string path, Action<ResourceInfo> callback, int graphicId)
        {
            var data = FileStorage.Default.LoadFile(path, false, false);

            yield return AsyncLoadTexture(data, callback, graphicId);
        }

        /// <summary>
        /// 2x2 is only a starting size, because Texture2D.LoadImage resizes the texture to the
        /// image it decodes. If the callback itself throws, the callback is invoked a second time
        /// with null.
        /// </summary>
        private IEnumerator AsyncLoadTexture(byte[] data, Action<ResourceInfo> callback, int graphicId)
        {
            yield return WaitBeforeLoad(); 

            ResourcesManager.StartLoadingAssetBundle();
            var loadedTex = new Texture2D(2, 2, TextureFormat.ARGB32, false);
            loadedTex.LoadImage(data);
            ResourcesManager.EndLoadingAssetBundle();

            try
            {
                AssetProfiler.Mark(graphicId, "Texture created from file"); 
                callback(new ResourceInfo(graphicId, loadedTex));
            }
            catch (Exception e)
            {
                AssetProfiler.Mark(graphicId, "Caught error when creating");  
                callback(null);
                Log.Info(e.Message);
                _shared.OnInternalError?.Invoke("Caught error when creating asset from file");
            }

            yield break;
        }

        /// <summary>
        /// Polls the request once per frame. A null bundle means the stored file could not be
        /// loaded, so the file is deleted and the next attempt downloads it again, and the callback
        /// receives null.
        /// </summary>
        private IEnumerator AsyncLoadFromFile(string path, Action<ResourceInfo> callback, int graphicId)
        {
            yield return WaitBeforeLoad();
            ResourcesManager.StartLoadingAssetBundle();
            AssetBundleCreateRequest req = AssetBundle.LoadFromFileAsync(path);

            while (!req.isDone)
            {
                yield return null;
            }

            ResourcesManager.EndLoadingAssetBundle();

            if (req.assetBundle == null)
            {
                Log.Info("Loading asset bundle from file failed!", " Path '", path, "' ID: ", graphicId);

                try
                {
                    if (!_shared.Storage.DeleteDataFullPath(path))
                    {
                        Log.Warning("Could not remove bundle", " ", path);
                    }
                }
                catch (Exception e)
                {
                    Log.Warning("Could not remove bundle", path, " exception:\n", e);
                }

                _shared.OnInternalError?.Invoke("Unknown error when loading bundle from file. Removing file.");
                callback(null);
                yield break;
            }

            try
            {
                AssetProfiler.Mark(graphicId, "AssetBundle created from file");
                callback(new ResourceInfo(graphicId, req.assetBundle));
            }
            catch (Exception e)
            {
                AssetProfiler.Mark(graphicId, "Caught error when creating");
                callback(null);
                Log.Info(e.Message);
                _shared.OnInternalError?.Invoke("Caught error when creating asset from file");
            }

            yield break;
        }

        /// <summary>
        /// The bundle from the request is wrapped without a null check. LoadAssetBundle's IsLoaded
        /// check then decides whether the load counts as a success.
        /// </summary>
        private IEnumerator AsyncLoadFromMemory(byte[] data, Action<ResourceInfo> callback, int graphicId)
        {
            yield return WaitBeforeLoad(); 
            ResourcesManager.StartLoadingAssetBundle(); 
            AssetBundleCreateRequest req = AssetBundle.LoadFromMemoryAsync(data);

            while (!req.isDone)
            {
                yield return null;
            }

            ResourcesManager.EndLoadingAssetBundle(); 

            try
            {
                AssetProfiler.Mark(graphicId, "AssetBundle created from bytes[]"); 
                callback(new ResourceInfo(graphicId, req.assetBundle));
            }
            catch (Exception e)
            {
                AssetProfiler.Mark(graphicId, "Caught error when creating"); 
                callback(null);
                Log.Info(e.Message);
                _shared.OnInternalError?.Invoke("Caught error when creating asset from memory");
            }

            yield break;
        }

        #endregion

        /// <summary>
        /// The first registration for an id stores the resource, or replaces a null entry. Later
        /// registrations only raise the stored entry's WaitingToLoadCount, so ExecuteOnLoadAction
        /// with three callbacks stores the resource once and raises its count twice.
        /// </summary>
        private void AddUsedAsset(ResourceInfo resource)
        {
            if (resource == null)
            {
                return;
            }

            if (!_assetsInUse.TryGetValue(resource.GraphicsID, out var existingInfo) || existingInfo == null)
            {
                _assetsInUse[resource.GraphicsID] = resource;
                return;
            }

            existingInfo.WaitingToLoadCount += 1; 
        }

        /// <summary>
        /// Only lowers the count. The actual unload happens later, when Tick sees TryUnload
        /// succeed. An id that is not in the dictionary is ignored.
        /// </summary>
        private void UnloadUsedAsset(int graphicsId)
        {
            if (!_assetsInUse.TryGetValue(graphicsId, out var resource))
            {
                return;
            }

            if (resource == null)
            {
                _assetsInUse.Remove(graphicsId);
                return;
            }

            resource.WaitingToLoadCount--;
        }

        private void AddAssetBundleToDownloadQueue(AssetBundleInfo info, LoadAssetDelegate onLoad, Action<float> onProgress)
        {
            AssetProfiler.Mark(info.GraphicsId, "Setting Assetbundle reference"); 
            SetAssetBundleRef(_toLoadPriority, info, onLoad, onProgress, _downloadingBundleRef);

            DownloadNextAsset();
        }

        /// <summary>
        /// Tries the sources in order: the alternative loader, then local storage, then a download.
        /// It returns true when a load has started and the callback will be called later, and false
        /// only for a null argument.
        /// </summary>
        private bool Acquire(AssetBundleInfo assetBundle, Action<ResourceInfo> callback, Action<float> progress = null,  bool skipLocal = false)
        {
            if (assetBundle == null)
            {
                _shared.OnInternalError("'assetBundle' parameter cannot be null or empty!");
                return false;
            }

            if (callback == null)
            {
                _shared.OnInternalError("callback is null");
                return false;
            }

            if (_shared.Config.AlternativeBundleLoading != null && !skipLocal)
            {
                // The fallback calls Acquire again with skipLocal set, so the alternative loader
                // is tried at most once per acquisition.
                Func<bool> fail = () =>
                {
                    Log.Warning("Could not load bundle from alternative loading, fallback to normal loading...");
                    return Acquire(assetBundle, callback, progress, true);
                };

                Action<ResourceInfo> success = x =>
                {
                    if (x == null)
                    {
                        fail();
                    }
                    else
                    {
                        Log.Info("Loaded from local!");
                        callback(x);
                    }
                };

                // A false return means the alternative loader did not start, so the fallback runs
                // at once. A null resource passed to success later triggers the same fallback.
                bool result = _shared.Config.AlternativeBundleLoading(assetBundle, success, progress);

                if (!result)
                {
                    Log.Warning("Could not start to load bundle from alternative loading, fallback to normal loading...");
                    return fail();
                }

                return true;
            }

            if (skipLocal)
            {
                Log.Info("Skipping local loading...");
            }
            
            var filename = assetBundle.FileName;

            // A stored bundle is loaded from its absolute path, which goes to the file loader or
            // the texture loader.
            if (_shared.Storage.HasData(filename))
            {
                _shared.BundleManager.ProcessData(_shared.Storage.GetAbsoluteFilePath(filename), callback, assetBundle.GraphicsId);
                return true;
            }

            //download asset bundle and local save it for future use
            DownloadSingleBundle(assetBundle, callback);
            return true;
        }

        /// <summary>
        /// retryCount counts earlier failed attempts. Each failure waits one second and tries
        /// again, and the call with retryCount 6 reports an internal error and passes null to the
        /// callback.
        /// </summary>
        private void DownloadSingleBundle(AssetBundleInfo assetBundle, Action<ResourceInfo> callback, int retryCount = 0)
        {
            if (retryCount >  SINGLE_BUNDLE_DOWNLOAD_RETRIES)
            {
                Log.Info("Failed bundle: ", assetBundle.GraphicsId, " Retry count: ", retryCount);
                _shared.OnInternalError.Invoke("Could not download single bundle after some retries");
                callback(null);
                return;
            }

            var downloadBuffer = new StaticBufferRef(null, new StaticBuffer(DEFAULT_BUNDLE_BUFFER_SIZE));
            var parameters = new AssetsBulkDownloader.Parameters
            {
                AssetsToDownload = new[] {_shared.ListProcessor.GetGraphics(assetBundle.GraphicsId)}.ToList().AsReadOnly(),
                StaticBuffer = downloadBuffer,
                Uri = _settings.AssetsDownloadURI.Get()
            };

            if (!_assetsListProcessor.WasListUpdated)
            {
                Log.StatWithoutLogs("Downloading single bundle", assetBundle.ToString());
            }
            
            var downloader = _shared.AssetsBulkDownloaderFactory.Construct(parameters);

            ResourcesManager.Log("Starting to download single bundle with id: " + assetBundle.GraphicsId);

            // The continuation checks the downloader's outcome once the download completes. A
            // failure or an empty result schedules a retry instead of calling the callback.
            downloader.StartDownloading().WaitOnMainThread(() =>
            {
                // If the manager was disposed in the meantime, the result is dropped and the
                // callback is never called.
                if (_shared?.BundleManager == null)
                {
                    return;
                }

                Action retry = () =>
                {
                    Future.Process(() =>
                    {
                        var nextRetry = retryCount + 1;
                        Log.Info("Retry #", nextRetry, " after 1 second...");
                        Thread.Sleep(1000);
                        Dispatcher.InvokeAsync(() => DownloadSingleBundle(assetBundle, callback, nextRetry));
                    });
                };

                if (downloader.HasFailed)
                {
                    Log.Info("Failed to download AssetBundle with ID: '", assetBundle.GraphicsId, " Exception: ", downloader.DownloadingException);
                    retry();
                    return;
                }

                if (downloader.DownloadedEntries.Count == 0)
                {
                    Log.Info("Failed to download AssetBundle with ID: ", assetBundle.GraphicsId);
                    retry();
                    return;
                }

                // Single() throws if more than one entry arrives. The entry is saved before it is
                // processed, so later requests find the bundle in storage.
                _assetsSaver.Save(downloader.DownloadedEntries.Single(), downloadBuffer);
                ResourcesManager.Log("Single bundle downloaded, ID: ", assetBundle.GraphicsId);
                _shared.BundleManager.ProcessData(downloadBuffer.Buffer.ToExactBuffer(), callback, assetBundle.GraphicsId);
            });
        }

        /// <summary>
        /// Runs one in-flight ref to completion. It relays progress each frame, then either hands
        /// the resource to every callback of the ref or hands back the failure, and it always ends
        /// by trying to start the next queued load.
        /// </summary>
        private IEnumerator LoadAssetBundle(AssetBundleRef bundleRef)
        {
            var info = bundleRef.Info;
            var onProgress = bundleRef.OnProgress;
            var onLoad = bundleRef.OnLoad;

            var isDone = false;
            ResourceInfo resource = null;

            ResourcesManager.Log("=== ASSET BUNDLE DOWNLOADER | LOAD ASSET BUNDLE: ", bundleRef.Info.GraphicsId, "; FROM CACHE: ", bundleRef.IsCached);
            AssetProfiler.Mark(bundleRef.Info.GraphicsId, "Load Asset Bundle started from : " + (bundleRef.IsCached ? "cache" : "www"));

            // The progress delegate only stores the percentage in the ref. The wait loop below
            // pushes it to the listeners once per frame.
            var acquired = Acquire(bundleRef.Info, 
                asset =>
                {
                    resource = asset;
                    isDone = true;
                },
                (percentage) => bundleRef.DownloadProgress = percentage);

            if (acquired)
            {
                if(_shared?.Tracker == null) yield break;
                // Progress is relayed only if someone listens. Both branches wait for the callback
                // of Acquire to set isDone.
                if (onProgress != null || _shared.Tracker.HasProgressDelegate())
                {
                    while (!isDone)
                    {
                        if (onProgress != null)
                        {
                            for (int i = 0, size = onProgress.Count; i < size; ++i)
                            {
                                onProgress[i]?.Invoke(bundleRef.DownloadProgress);
                            }
                        }

                        _shared?.Tracker?.CalculateTotalAssetsProgress();
                        yield return null;
                    }
                }
                else
                {
                    while (!isDone)
                    {
                        yield return null;
                    }
                }

                // Marks the ref as complete so that the total progress counts it as finished.
                bundleRef.DownloadProgress = 1f;
                _shared?.Tracker?.CalculateTotalAssetsProgress();
            }

            if (resource != null && resource.IsLoaded)
            {
                ResourcesManager.Log("=== ASSET BUNDLE DOWNLOADER | GOT ASSET BUNDLE: ", info.GraphicsId);
                var id = info?.GraphicsId; 
                AssetProfiler.Mark(id.Value, "Executing on load action"); 
                // The ref leaves the in-flight list before the callbacks run, so the
                // DownloadNextAsset call below sees the free slot.
                _downloadingBundleRef.Remove(bundleRef);
                ExecuteOnLoadAction(resource, onLoad);
                DownloadNextAsset();
            }
            else
            {
                ResourcesManager.Log("=== ASSET BUNDLE DOWNLOADER | COULD NOT GET ASSET BUNDLE: ", info.GraphicsId);
                var id = info?.GraphicsId;
                AssetProfiler.Mark(id.Value, "retrying download"); 
                _downloadingBundleRef.Remove(bundleRef);
                // A bundle that did not load goes back to its requests, which retry it. A null
                // resource comes with an internal error, whose reload drops the requests.
                if (resource != null)
                {
                    for (int i = 0; i < onLoad.Count; ++i)
                    {
                        onLoad[i]?.Invoke(resource, () => { });
                    }
                }
                DownloadNextAsset();
            }

        }

        /// <summary>
        /// Returns true only when it started a load, which is what stops the loop in
        /// ResumeDownload.
        /// </summary>
        private bool DownloadNextAsset()
        {
            if (_shared == null  || _shared.HasApplicationExited || _shared?.Config == null || _shared.Remote == null ||  _downloadingBundleRef == null
            || _shared.Remote == null || _toLoadPriority == null || _downloadingBundleRef == null || _shared.Tracker == null)
            {
                Log.Info("Could not download next asset: some critical object is null. Is the game reloading?");
                return false;
            }

            // Nothing starts while the concurrency cap is reached or the remote is paused. The
            // queue is kept for a later call.
            if (_downloadingBundleRef.Count >= _shared.Config.MaxConcurrentDownloads || _shared.Remote.IsPaused)
            {
                return false;
            }

            _shared.Tracker.CalculateTotalAssetsProgress();

            if (_toLoadPriority.Count <= 0)
            {
                return false;
            }

            AssetBundleRef bundleRef = null;

            if (_toLoadPriority.Count > 0)
            {
                bundleRef = _toLoadPriority.Dequeue();
            }

            if (bundleRef == null)
            {
                return false;
            }

            _downloadingBundleRef.Add(bundleRef);
            CoroutineRunner.Run(LoadAssetBundle(bundleRef));
            return true;
        }

        /// <summary>
        /// Ensures a single ref per graphics id. The id is searched first among in-flight refs and
        /// then among queued refs, so a new caller joins the existing load.
        /// </summary>
        private void SetAssetBundleRef(ConcurrentQueue<AssetBundleRef> queue, AssetBundleInfo info, LoadAssetDelegate onLoad, Action<float> onProgress,
            List<AssetBundleRef> currentBundleRef)
        {
            AssetBundleRef bundleRef = null;

            for (int i = 0; i < currentBundleRef.Count; ++i)
            {
                if (currentBundleRef[i].Info.GraphicsId == info.GraphicsId)
                {
                    bundleRef = currentBundleRef[i];
                    break;
                }
            }

            if (bundleRef == null)
            {
                foreach (AssetBundleRef assetBundleRef in queue)
                {
                    if (assetBundleRef.Info.GraphicsId == info.GraphicsId)
                    {
                        bundleRef = assetBundleRef;
                        break;
                    }
                }
            }

            if (bundleRef == null)
            {
                bundleRef = new AssetBundleRef(info);

                // A stored bundle is inserted ahead of the first ref that needs a download, which
                // keeps stored bundles in arrival order. For example, queue [C1, N1, N2] plus a
                // new stored C2 gives [C1, C2, N1, N2].
                if (HasCachedAssetBundle(info))
                {
                    bundleRef.IsCached = true;
                    queue.EnqueueBefore(bundleRef, other => !other.IsCached);
                }
                else
                {
                    queue.Enqueue(bundleRef);
                }
            }

            // OnLoad is the same list that LoadAssetBundle reads when the load ends, so callbacks
            // added while the ref is in flight are called too.
            if (onLoad != null)
            {
                bundleRef.OnLoad.Add(onLoad);
            }

            if (onProgress != null)
            {
                bundleRef.OnProgress.Add(onProgress);
            }

            AssetProfiler.Mark(info.GraphicsId, "Assetbundle reference set"); 
        }

        /// <summary>
        /// Registers the resource once for each callback before calling any of them, so an unload
        /// action that a callback runs right away finds the entry in _assetsInUse to lower.
        /// </summary>
        private void ExecuteOnLoadAction(ResourceInfo resource, IList<LoadAssetDelegate> onLoad)
        {
            for (int i = 0; i < onLoad.Count; i++)
            {
                if (onLoad[i] != null)
                {
                    AddUsedAsset(resource);
                }
            }

            for (int i = 0; i < onLoad.Count; ++i)
            {
                if (onLoad[i] != null)
                {
                    var id = resource.GraphicsID;

                    onLoad[i](resource, () => UnloadUsedAsset(id));
                }
            }
        }

        /// <summary>
        /// One pending or in-flight load for a graphics id, carrying every caller's load and
        /// progress callbacks.
        /// </summary>
        private class AssetBundleRef
        {
            public readonly AssetBundleInfo Info;
            public readonly List<LoadAssetDelegate> OnLoad;
            public readonly List<Action<float>> OnProgress;
            public bool IsCached;

            public float DownloadProgress;

            public AssetBundleRef(AssetBundleInfo bundleInfo)
            {
                Info = bundleInfo;
                OnLoad = new List<LoadAssetDelegate>();
                OnProgress = new List<Action<float>>();
            }
        }
    }
}
