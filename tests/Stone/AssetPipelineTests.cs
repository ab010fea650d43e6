/*
 * Exercises ResourcesManager end to end through a StoneHost frame loop and an AssetFolderServer
 * serving files from a "served" folder inside the host's folder. The constructor writes three
 * served files, builds a manager with a fixed timestamp and an alert sink, and ticks whichever
 * manager is current on every host frame. Helpers start an asynchronous call and run frames until
 * its callback fires. The assets list must be downloaded first, because bundle info, pack counts
 * and stored file names all come from it. Tests cover list caching, pack download and MD5 checks,
 * conversion of older file names, loading and unloading, pausing, aborting and error alerts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AssetServer;
using Tornelia.Stone;
using Tornelia.Stone.Resources;
using Tornelia.Stone.Utils;
using Xunit;

namespace Tornelia.Tests.Stone
{
    /// <summary>
    /// ResourcesManager as a game drives it, against the AssetServer stand-in on 127.0.0.1.
    /// </summary>
    public sealed class AssetPipelineTests : IDisposable
    {
        /// <summary>
        /// Served as asset 3; A2 expects the stored copy to match these bytes exactly and its name
        /// to carry their MD5, and A3 expects this entry to load as a texture rather than a bundle.
        /// </summary>
        private static readonly byte[] Png = { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 1, 2, 3 };

        /// <summary>
        /// Its Folder holds both the served files and the manager's "storage" directory, which
        /// Stored builds paths into.
        /// </summary>
        private readonly StoneHost _host = new StoneHost();
        private readonly string _served;
        private readonly AssetFolderServer _server;
        /// <summary>
        /// Receives every message the manager passes to OnShowAlertAndReload; DownloadPacks stops
        /// and fails on any entry here.
        /// </summary>
        private readonly List<string> _alerts = new List<string>();
        /// <summary>
        /// Not readonly because tests swap in fresh managers through NewManager.
        /// </summary>
        private ResourcesManager _manager;

        public AssetPipelineTests()
        {
            _served = Path.Combine(_host.Folder, "served");
            Directory.CreateDirectory(_served);
            File.WriteAllText(Path.Combine(_served, "1_101.bundle"), "bundle one");
            File.WriteAllText(Path.Combine(_served, "2_102.bundle"), "bundle two, longer");
            File.WriteAllBytes(Path.Combine(_served, "3_103.png"), Png);
            _server = new AssetFolderServer(_served);
            _manager = NewManager();
            // The lambda reads the field on each frame, so after _manager is replaced the new
            // manager is the one ticked.
            _host.EachFrame = () => _manager.Tick();
        }

        /// <summary>
        /// Sets the global list and download URIs before Setup, with a fixed timestamp of 1000;
        /// listUri lets A4 pass an empty or wrong path. Settings.Instance is shared, so each call
        /// overwrites the URIs used by earlier managers too.
        /// </summary>
        private ResourcesManager NewManager(string listUri = AssetFolderServer.ListPath)
        {
            var manager = new ResourcesManager(new ResourcesManager.Config { Timestamper = new FixedTime(1000), OnShowAlertAndReload = _alerts.Add });
            Settings.Instance.AssetsListURI.Set(listUri);
            Settings.Instance.AssetsDownloadURI.Set(AssetFolderServer.PackPath);
            manager.Setup(_server.HostUri, "linux");
            return manager;
        }

        /// <summary>
        /// The CRC passed here becomes the cached one; asserting true makes any failed list
        /// download fail the calling test at this point.
        /// </summary>
        private void DownloadList(string crc = "crc-1")
        {
            bool? listed = null;
            _manager.DownloadAssetsList(ok => listed = ok, crc);
            _host.RunUntil(() => listed != null);
            Assert.True(listed);
        }

        /// <summary>
        /// Allows two parallel jobs and returns the count reported by the first callback, which the
        /// tests read as packs needing download: 3 on a fresh run, 0 when all stored files are
        /// valid, 1 after one file is altered.
        /// </summary>
        private int DownloadPacks()
        {
            int? count = null;
            bool? packed = null;
            var progress = new List<float>();
            _manager.DownloadAssetPacks(n => count = n, new PackDownloadingCallbacks
            {
                OnDownloadingProgress = progress.Add, OnInstallationStarted = () => { }, OnInstallationProgress = progress.Add
            }, ok => packed = ok, new AssetsDownloadingConfig { MaxParallelDownloadingJobs = 2 });
            // Stops on an alert as well as on completion, so a fatal error ends the wait and fails
            // the Assert.Empty below.
            _host.RunUntil(() => packed != null || _alerts.Any());
            Assert.Empty(_alerts);
            Assert.True(packed);
            return count.Value;
        }

        /// <summary>
        /// FileName comes from the downloaded list, so this works only after DownloadList.
        /// </summary>
        private string Stored(int id) => Path.Combine(_host.Folder, "storage", _manager.GetAssetBundleInfo(id).FileName);

        /// <summary>
        /// Waits for the release action rather than the info, because a failed load may hand back
        /// null info; the caller must run the action to release the bundle.
        /// </summary>
        private ResourceInfo Load(int id, out Action unload)
        {
            ResourceInfo loaded = null;
            Action release = null;
            _manager.GetAssetBundle(id, (info, action) => { loaded = info; release = action; });
            _host.RunUntil(() => release != null);
            unload = release;
            return loaded;
        }

        [Fact]
        public void A1_AssetsListIsDownloadedAndCached()
        {
            DownloadList();
            Assert.Equal(3, _manager.GetTotalCount());
            AssetBundleInfo info = _manager.GetAssetBundleInfo(2);
            Assert.Equal(2, info.GraphicsId);
            Assert.Equal(Crypto.GenerateMD5(Encoding.UTF8.GetBytes("bundle two, longer")), info.MD5Fragment.MD5String);
            // Only a CRC different from the one given to DownloadList asks for an update.
            Assert.False(_manager.IsAssetsUpdateRequired("crc-1"));
            Assert.True(_manager.IsAssetsUpdateRequired("crc-2"));

            bool? checkedUpdate = null;
            // With a matching CRC the check answers false at once, without running any frames.
            _manager.CheckForAssetsListUpdates(ok => checkedUpdate = ok, "crc-1", false);
            Assert.False(checkedUpdate);

            // Persists settings so the next manager can find the cached list and CRC.
            Settings.Instance.Store();
            int requests = _server.RequestCount;
            _manager = NewManager();
            DownloadList();
            // No new request: the second manager takes the list from the cache because the CRC
            // matches.
            Assert.Equal(requests, _server.RequestCount);
            Assert.Equal(3, _manager.GetTotalCount());

            checkedUpdate = null;
            // A different CRC sends the check to the server, counted as exactly one more request.
            _manager.CheckForAssetsListUpdates(ok => checkedUpdate = ok, "crc-2", false);
            _host.RunUntil(() => checkedUpdate != null);
            Assert.True(checkedUpdate);
            Assert.Equal(requests + 1, _server.RequestCount);
        }

        [Fact]
        public void A2_AssetPacksAreDownloadedCheckedAndSaved()
        {
            DownloadList();
            Assert.Equal(3, DownloadPacks());
            Assert.Equal("bundle one", File.ReadAllText(Stored(1)));
            Assert.Equal(Png, File.ReadAllBytes(Stored(3)));
            Assert.EndsWith("storage" + Path.DirectorySeparatorChar + "3_" + Crypto.GenerateMD5(Png) + ".unity3d", Stored(3));

            // A second run finds all three stored files valid and fetches nothing.
            Assert.Equal(0, DownloadPacks());

            // Overwriting a stored file breaks its MD5, so only that pack is fetched again and its
            // content restored.
            File.WriteAllText(Stored(1), "tampered");
            Assert.Equal(1, DownloadPacks());
            Assert.Equal("bundle one", File.ReadAllText(Stored(1)));
        }

        [Fact]
        public void A2_BytesFailingTheMd5AreRetriedThenReported()
        {
            DownloadList();
            // Served content now differs from what the list was built from, so every download
            // fails the MD5 check; with a null completion callback the failure shows only as the
            // alert and the logged retry message.
            File.WriteAllText(Path.Combine(_served, "1_101.bundle"), "bundle ONE");
            _manager.DownloadAssetPacks(n => { }, new PackDownloadingCallbacks { OnDownloadingProgress = p => { } }, null, new AssetsDownloadingConfig());
            _host.RunUntil(() => _alerts.Any());
            Assert.Equal("Fatal error while downloading assets", _alerts[0]);
            Assert.Contains(_host.Infos, line => line.Contains("Too many assets downloading retries"));
        }

        [Fact]
        public void A2_OldNamedBundlesAreConvertedOnce()
        {
            DownloadList();
            string md5 = Crypto.GenerateMD5(Encoding.UTF8.GetBytes("bundle one"));
            Directory.CreateDirectory(Path.Combine(_host.Folder, "storage"));
            // A correct file under the older dotted name is converted instead of downloaded, so
            // only two of the three packs are fetched.
            File.WriteAllText(Path.Combine(_host.Folder, "storage", "1.linux." + md5 + ".unity3d"), "bundle one");
            Assert.Equal(2, DownloadPacks());
            Assert.True(File.Exists(Stored(1)));
            Assert.True(Settings.Instance.WereOldBundlesConverted.Get());

            string md5Two = Crypto.GenerateMD5(Encoding.UTF8.GetBytes("bundle two, longer"));
            // Written after conversion is flagged in settings; it is not converted again, nothing
            // is downloaded and stored bundle 2 keeps its real content.
            File.WriteAllText(Path.Combine(_host.Folder, "storage", "2_linux_" + md5Two + ".unity3d"), "stale");
            Assert.Equal(0, DownloadPacks());
            Assert.Equal("bundle two, longer", File.ReadAllText(Stored(2)));
        }

        [Fact]
        public void A3_BundlesLoadFromStorageOrDownloadAndUnloadLater()
        {
            DownloadList();
            Assert.False(_manager.HasCachedAssetBundle(1));
            // Nothing is cached beforehand, so this load downloads bundle 1 and also leaves the
            // file in storage.
            ResourceInfo first = Load(1, out Action unloadFirst);
            Assert.NotNull(first.Bundle);
            Assert.True(_manager.HasCachedAssetBundle(1));
            Assert.Equal("bundle one", File.ReadAllText(Stored(1)));

            ResourceInfo texture = Load(3, out Action unloadTexture);
            Assert.NotNull(texture.Texture);

            ResourceInfo again = Load(1, out Action unloadAgain);
            // Loading an id already in memory returns the same ResourceInfo object.
            Assert.Same(first, again);
            Assert.Equal(2, _manager.AssetsInUseCount());
            // Both release actions for id 1 run, then frames run until the manager marks it
            // unloaded, since unloading completes on a later frame.
            unloadFirst();
            unloadAgain();
            _host.RunUntil(() => first.IsUnloaded);
            Assert.Equal(0, _manager.GetAllCount());
            Assert.False(_manager.IsDownloading());
        }

        [Fact]
        public void A3_BundleOverTheSingleDownloadBufferIsRefetchedWhole()
        {
            // 600 * 1024 = 614400 random bytes from a fixed seed, so the content repeats across
            // runs; the stored file must equal the whole array.
            var big = new byte[600 * 1024];
            new Random(4).NextBytes(big);
            File.WriteAllBytes(Path.Combine(_served, "4_104.bundle"), big);
            DownloadList();
            Assert.NotNull(Load(4, out Action unload).Bundle);
            Assert.Equal(big, File.ReadAllBytes(Stored(4)));
        }

        [Fact]
        public void A3_BundleThatNeverLoadsIsRetriedThenReportedAsNull()
        {
            // An empty served file never loads as a bundle; after retries the callback gets null,
            // and RunUntil is given a larger limit of 40.
            File.WriteAllBytes(Path.Combine(_served, "5_105.bundle"), new byte[0]);
            DownloadList();
            bool? failed = null;
            _manager.GetAssetBundle(5, (info, unload) => failed = info == null);
            _host.RunUntil(() => failed != null, 40);
            Assert.True(failed);
        }

        [Fact]
        public void A3_PausedDownloadsWaitForResume()
        {
            DownloadList();
            float progress = 0;
            int left = -1;
            var lefts = new List<int>();
            _manager.TotalProgressDelegate += p => progress = p;
            _manager.DownloadsLeftDelegate += n => lefts.Add(left = n);
            // Pausing before the requests makes both wait; 20 frames pass without bundle 2 loading
            // or being cached.
            _manager.PauseDownload();
            bool loaded = false;
            int loadedCount = 0;
            int mostInFlight = 0;
            // Records the peak of simultaneous downloads; after resume it must be 1, so the two
            // bundles download one at a time.
            _host.EachFrame += () => mostInFlight = Math.Max(mostInFlight, _manager.GetCurrentlyDownloadingCount());
            _manager.GetAssetBundle(1, (info, unload) => loadedCount++);
            _manager.GetAssetBundle(2, (info, unload) => loaded = info != null);
            _manager.StartMeasureProgress();
            // Both requests are counted immediately, before any frame runs.
            Assert.Equal(2, _manager.GetAllCount());
            for (int i = 0; i < 20; i++)
            {
                _host.Frame();
            }
            Assert.False(loaded);
            Assert.False(_manager.HasCachedAssetBundle(2));
            _manager.ResumeDownload();
            // Done when both callbacks have fired and the downloads-left delegate reports 0; lefts
            // containing 1 shows the count went down step by step.
            _host.RunUntil(() => loaded && loadedCount == 1 && left == 0);
            Assert.Equal(1f, progress);
            Assert.Contains(1, lefts);
            Assert.Equal(1, mostInFlight);
            Assert.Equal(0, _manager.TotalPriorityQueuedCount());
            Assert.Equal(0, _manager.GetCurrentlyDownloadingCount());
        }

        [Fact]
        public void A4_AbortAndQuitStopDownloads()
        {
            DownloadList();
            bool? packed = null;
            // Abort must still fire this once-callback; only its arrival is checked, not its
            // value.
            _manager.OnAssetPacksDownloadedOnce(ok => packed = ok);
            _manager.DownloadAssetPacks(n => { }, new PackDownloadingCallbacks
            {
                OnDownloadingProgress = p => { }, OnInstallationStarted = () => { }, OnInstallationProgress = p => { }
            }, null, new AssetsDownloadingConfig());
            _manager.AbortDownloading();
            _host.RunUntil(() => packed != null);

            // After OnApplicationQuit a new request stays queued: 30 frames pass without its
            // callback and the priority queue holds it.
            _manager.OnApplicationQuit();
            bool loaded = false;
            _manager.GetAssetBundle(2, (info, unload) => loaded = true);
            for (int i = 0; i < 30; i++)
            {
                _host.Frame();
            }
            Assert.False(loaded);
            Assert.Equal(1, _manager.TotalPriorityQueuedCount());
        }

        [Fact]
        public void A4_ErrorsReachTheAlertAndTheManagerRecovers()
        {
            // An empty list URI makes the download raise this exact alert.
            _manager = NewManager("");
            _manager.DownloadAssetsList(ok => { }, "crc-1");
            _host.RunUntil(() => _alerts.Count > 0);
            Assert.Equal("Assets list URI is empty", _alerts[0]);

            _alerts.Clear();
            // A wrong list path: the callback reports false, then an alert about too many retries
            // arrives.
            _manager = NewManager("/assets/pack/101/");
            bool? listed = null;
            _manager.DownloadAssetsList(ok => listed = ok, "crc-1");
            _host.RunUntil(() => listed != null);
            Assert.False(listed);
            _host.RunUntil(() => _alerts.Count > 0);
            Assert.Contains("failed after too many retries", _alerts[0]);

            listed = null;
            _manager = NewManager();
            // A cached CRC with its list deleted makes the download answer false at once, without
            // frames.
            Settings.Instance.CachedAssetsListCRC.Set("crc-9");
            Settings.Instance.CachedAssetsList.Delete();
            _manager.DownloadAssetsList(ok => listed = ok, "crc-9");
            Assert.False(listed);

            // The game reloads after the alert: it sets its host up again.
            Settings.Instance.AssetsListURI.Set(AssetFolderServer.ListPath);
            Settings.Instance.AssetsDownloadURI.Set(AssetFolderServer.PackPath);
            _manager.Setup(_server.HostUri, "linux");
            DownloadList();
            bool called = false;
            _alerts.Clear();
            // An id missing from the list returns null synchronously and raises one alert naming
            // the id.
            _manager.GetAssetBundle(99, (info, unload) => called = info == null);
            Assert.True(called);
            Assert.Equal(new[] { "missing graphic info 99" }, _alerts);
            _alerts.Clear();

            DownloadPacks();
            // An emptied stored bundle fails to load, and the manager's alert reports that it is
            // removing the file.
            File.WriteAllBytes(Stored(2), new byte[0]);
            _alerts.Clear();
            _manager.GetAssetBundle(2, (info, unload) => { });
            _host.RunUntil(() => _alerts.Count > 0);
            Assert.Contains("Removing file", _alerts[0]);

            // CleanCache clears the cached CRC and leaves storage missing or empty.
            Assert.True(_manager.CleanCache());
            Assert.Null(Settings.Instance.CachedAssetsListCRC.Get());
            Assert.False(Directory.Exists(Path.Combine(_host.Folder, "storage")) && Directory.GetFiles(Path.Combine(_host.Folder, "storage")).Any());
        }

        /// <summary>
        /// Quits the manager first, then stops the server, then the host.
        /// </summary>
        public void Dispose()
        {
            _manager.OnApplicationQuit();
            _server.Dispose();
            _host.Dispose();
        }
    }
}
