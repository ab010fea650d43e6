/*
 * Runs the assets command: after checking the folder, it sets up storage, logging, the dispatcher
 * and a coroutine loop, serves the folder with AssetFolderServer and drives ResourcesManager
 * through three stages: listing, pack download and bundle loading. Each stage pumps frames until
 * its flag is set, an alert arrives or 30 seconds pass, and anything but the flag returns 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AssetServer;
using Tornelia.Stone.Logging;
using Tornelia.Stone.Resources;
using Tornelia.Stone.Threading;
using Tornelia.Stone.Utils;
using UnityEngine;

namespace Example
{
    public static partial class Program
    {
        /// <summary>
        /// Whole Unix seconds in UTC, given as a double, so the fraction of a second is dropped.
        /// </summary>
        private sealed class ClockTimestamper : ITimestampGenerator
        {
            public double GetTimestamp()
            {
                return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
        }

        private static int RunAssets(string folder)
        {
            if (!Directory.Exists(folder))
            {
                Console.WriteLine("No such folder: " + folder);
                return 1;
            }
            // The host's part: storage, log, main-thread dispatcher and the coroutine player loop.
            string storage = Path.Combine(Path.GetTempPath(), "tornelia-example-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(storage);
            // Set up before anything touches StoredSettings, whose stores read FileStorage.Default
            // once, when made, and find nothing while it is null.
            FileStorage.Initialize(storage);
            Log.Initialize(new Log.Config
            {
                IsVerboseMode = () => false,
                LogInfo = message => { },
                LogWarning = message => Console.WriteLine("warning: " + message),
                LogError = message => Console.WriteLine("error: " + message)
            });
            Dispatcher.InitializeOnMainThread();
            var playerLoop = new MonoBehaviour();
            // Coroutines started through CoroutineRunner queue on playerLoop and only advance when
            // a frame calls RunFrame on this thread.
            CoroutineRunner.OnRunCoroutine = playerLoop.StartCoroutine;

            using (var server = new AssetFolderServer(folder))
            {
                string failure = null;
                // An alert stores its message in failure, which ends the running stage's loop at
                // its next frame and makes that stage report failure.
                var manager = new ResourcesManager(new ResourcesManager.Config
                {
                    Timestamper = new ClockTimestamper(),
                    OnShowAlertAndReload = message => failure = message
                });
                Settings.Instance.AssetsListURI.Set(AssetFolderServer.ListPath);
                Settings.Instance.AssetsDownloadURI.Set(AssetFolderServer.PackPath);
                manager.Setup(server.HostUri, "linux");

                // One frame: main-thread work, then coroutines, then the manager, then a 10 ms
                // pause; done is the stage's flag as read before this frame ran.
                Func<bool, bool> frame = done =>
                {
                    Dispatcher.TickOnMainThread();
                    playerLoop.RunFrame();
                    manager.Tick();
                    Thread.Sleep(10);
                    return done || failure != null;
                };
                // Started once, so the 30-second limit covers all three stages together rather
                // than each.
                Stopwatch clock = Stopwatch.StartNew();
                Func<Func<bool>, bool> runUntil = finished =>
                {
                    // finished() is read before the frame it is passed to, so a flag set during a
                    // frame is seen only at the next call, which runs one more tick before the
                    // loop ends.
                    while (!frame(finished()))
                    {
                        if (clock.Elapsed.TotalSeconds > 30)
                        {
                            return false;
                        }
                    }
                    // False on a failure even if the flag was also set, and false on timeout.
                    return failure == null;
                };

                bool listed = false;
                // listed takes ok, so a callback with false leaves it unset and the stage waits
                // for an alert or the timeout.
                manager.DownloadAssetsList(ok => listed = ok, "example-list");
                if (!runUntil(() => listed))
                {
                    Console.WriteLine("Assets list failed: " + (failure ?? "timeout"));
                    return 1;
                }
                Console.WriteLine("Assets listed: " + manager.GetTotalCount());

                bool packed = false;
                manager.OnAssetPacksDownloadedOnce(ok => packed = ok);
                manager.DownloadAssetPacks(count => { }, new PackDownloadingCallbacks
                {
                    OnDownloadingProgress = progress => Console.WriteLine("Downloading packs: {0:P0}", progress),
                    OnInstallationStarted = () => Console.WriteLine("Installing packs"),
                    OnInstallationProgress = progress => Console.WriteLine("Installing packs: {0:P0}", progress)
                }, null, new AssetsDownloadingConfig());
                if (!runUntil(() => packed))
                {
                    Console.WriteLine("Asset packs failed: " + (failure ?? "timeout"));
                    return 1;
                }

                int loaded = 0;
                int[] ids = server.GraphicsIds.ToArray();
                foreach (int id in ids)
                {
                    AssetBundleInfo info = manager.GetAssetBundleInfo(id);
                    // Every callback counts as loaded, including one with a null resource, which
                    // prints as nothing.
                    manager.GetAssetBundle(id, (resource, unload) =>
                    {
                        loaded++;
                        string kind = resource == null ? "nothing" : resource.Texture != null ? "texture" : "bundle";
                        Console.WriteLine("Loaded {0} {1}, stored at {2}", kind, id, FileStorage.Default.GetAbsolutePath(Path.Combine("storage", info.FileName)));
                    });
                }
                if (!runUntil(() => loaded == ids.Length))
                {
                    Console.WriteLine("Loading bundles failed: " + (failure ?? "timeout"));
                    return 1;
                }
            }
            return 0;
        }
    }
}
