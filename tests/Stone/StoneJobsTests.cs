/*
 * Drives the Stone library through its public calls: settings, the container, logging, the
 * dispatcher, futures, job and coroutine running, file storage, pools, hashing, conversion and
 * collections. xUnit builds a new instance for each test, so every test gets a fresh StoneHost.
 * That host gives it its own temp folder behind FileStorage.Default, log output gathered in the
 * host's Infos, Warnings and Errors queues, and a dispatcher bound to the test thread, which
 * therefore acts as the main thread. Tests waiting on asynchronous work pump the host with Frame
 * or RunUntil, which tick the dispatcher and the coroutine loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Tornelia.Stone;
using Tornelia.Stone.Collections;
using Tornelia.Stone.Extensions;
using Tornelia.Stone.Hardware;
using Tornelia.Stone.Internal;
using Tornelia.Stone.Logging;
using Tornelia.Stone.PoolingSystem;
using Tornelia.Stone.Resources;
using Tornelia.Stone.Resources.AssetsDownloading.Internal;
using Tornelia.Stone.Resources.Internal;
using Tornelia.Stone.Threading;
using Tornelia.Stone.Utils;
using Tornelia.Stone.Utils.AsyncOperations;
using UnityEngine;
using Xunit;
using StoneLog = Tornelia.Stone.Logging.Log;
using StoneMD5 = Tornelia.Stone.MD5;

namespace Tornelia.Tests.Stone
{
    public sealed class StoneJobsTests : IDisposable
    {
        /// <summary>
        /// Constructed for every test instance; it initializes FileStorage, Log and the dispatcher
        /// on the thread running the test, which the tests below depend on.
        /// </summary>
        private readonly StoneHost _host = new StoneHost();

        [Fact]
        public void Settings_AreStoredReadBackAndCleared()
        {
            // The container is set up before Settings.Instance is read; the container test below
            // shows that Settings.Instance is the object the container binds.
            new SharedObjects { Config = new ResourcesManager.Config() }.InitializeContainer();
            Settings first = Settings.Instance;
            // The cast to the concrete Setting<string> exposes its BeforeSet and AfterSet hooks.
            var setting = (Setting<string>)first.AssetsListURI;
            var written = new List<string>();
            // BeforeSet rewrites the incoming value and AfterSet receives the rewritten one:
            // Set("/list") becomes "/list/", which is stored and also passed to written.
            setting.BeforeSet = v => v + "/";
            setting.AfterSet = written.Add;
            Assert.True(setting.Set("/list"));
            Assert.Equal(new[] { "/list/" }, written);
            // An untouched NewAssetsCRC reads as "-", not null.
            Assert.Equal("-", first.NewAssetsCRC.Get());
            // Store persists the settings, so a new factory that reads the key gs_assets_list_uri
            // directly sees "/list/"; that key is where AssetsListURI is kept.
            first.Store();

            var again = new StoneSettingFactory().Create<string>("gs_assets_list_uri");
            Assert.Equal("/list/", again.Get());
            var factory = new StoneSettingFactory();
            // Two settings made by one factory under the same key share a value: an unset key
            // reads null, and the writer's Set is seen by the reader at once, without a Store.
            ISetting<string> reader = factory.Create<string>("shared");
            ISetting<string> writer = factory.Create<string>("shared");
            Assert.Null(reader.Get());
            writer.Set("changed");
            Assert.Equal("changed", reader.Get());

            // StoreImmediately writes this value out. Clear must then wipe both the in-memory
            // settings and the stored copy, so a fresh factory reading gs_assets_download_uri gets
            // null.
            first.AssetsDownloadURI.Set("/pack");
            ((Setting<string>)first.AssetsDownloadURI).StoreImmediately();
            first.Clear();
            Assert.Null(setting.Get());
            Assert.Null(new StoneSettingFactory().Create<string>("gs_assets_download_uri").Get());
        }

        [Fact]
        public void Container_ResolvesTheWholeGraphWithOneInstancePerSingle()
        {
            var shared = new SharedObjects { Config = new ResourcesManager.Config() };
            // Recreate is given three do-nothing callbacks and fills ResourcesManager.Container
            // with the object graph.
            shared.Recreate(e => { }, e => { }, e => { });
            IContainer container = ResourcesManager.Container;
            // Each Assert.Same checks that the container returns the very objects held by shared
            // and by Settings.Instance, not new ones.
            Assert.Same(shared, container.Resolve<ISharedObjects>());
            Assert.Same(shared.BundleManager, container.Resolve<AssetBundleManager>());
            Assert.Same(shared.ListProcessor, container.Resolve<IAssetsListProcessor>());
            Assert.Same(Settings.Instance, container.Resolve<Settings>());
            Assert.Same(Settings.Instance, container.Resolve<ISettingsProvider>().Instance);
            // Resolving IBackgroundWorker twice yields one object, so it is bound as a single
            // instance.
            Assert.Same(container.Resolve<IBackgroundWorker>(), container.Resolve<IBackgroundWorker>());
            Assert.Contains(typeof(AssetsDownloadingManager), container.GetAllBindTypes());
            // IFileStorage isn't bound in this graph, so resolving it throws.
            Assert.ThrowsAny<Exception>(() => container.Resolve<IFileStorage>());
        }

        [Fact]
        public void S1_LogFlushesEarlyMessagesAndRoutesByMode()
        {
            var infos = new List<string>();
            var errors = new List<string>();
            var hidden = new List<string>();
            var stats = new List<string>();
            bool verbose = false;
            // Clears the private static _instance by reflection so Log counts as uninitialized
            // again, since the host already set it up. The next two messages are logged before any
            // config exists.
            typeof(StoneLog).GetField("_instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            StoneLog.Info("early one");
            StoneLog.Info("early two");
            StoneLog.Initialize(new StoneLog.Config
            {
                IsVerboseMode = () => verbose, LogInfo = m => infos.Add(m.ToString()), LogWarning = m => errors.Add("W" + m),
                LogError = m => errors.Add("E" + m), ErrorLogger = (m, p) => hidden.Add(m), StatLogger = (m, p) => stats.Add(m),
                MaxServerResponseMessage = 4
            });
            // At Initialize the early messages are flushed in the order they were logged, through
            // ErrorLogger into hidden.
            Assert.Contains("early one", hidden[0]);
            Assert.Contains("early two", hidden[1]);
            // With verbose false, Info goes to ErrorLogger rather than LogInfo, while warnings
            // reach LogWarning and stats reach StatLogger.
            StoneLog.Info("quiet");
            StoneLog.Warning("careful", "why");
            StoneLog.Stat("counted");
            // ServerResponse logs the 404 as an error that names the status. It also puts the body
            // into hidden, cut to MaxServerResponseMessage characters: "long body" with a limit of
            // 4 becomes "long".
            StoneLog.ServerResponse("http://x", "long body", 404);
            Assert.Contains(hidden, m => m.Contains("quiet"));
            Assert.Contains(errors, m => m.StartsWith("W") && m.Contains("careful"));
            Assert.Contains(errors, m => m.StartsWith("E") && m.Contains("http code: 404 (NotFound)"));
            Assert.Contains(hidden, m => m.Contains("message:\nlong"));
            Assert.Contains(stats, m => m.Contains("counted"));

            // Once verbose is true, Debug messages and request dumps go to LogInfo. ServerRequest
            // writes each header as a tab-indented "name : value" line, followed by the body.
            verbose = true;
            StoneLog.Message(MessageType.Debug, "loud");
            StoneLog.ServerRequest("http://x", new Dictionary<string, string> { { "H", "v" } }, Encoding.UTF8.GetBytes("body"), true);
            Assert.Contains(infos, m => m.Contains("loud"));
            Assert.Contains(infos, m => m.Contains("\tH : v") && m.Contains("body"));

            // AggregateLogger holds its messages while it is open: "one" isn't logged inside the
            // using block and appears only after Dispose.
            using (var aggregate = new AggregateLogger("batch"))
            {
                aggregate.Info("one");
                aggregate.Warning("two");
                Assert.DoesNotContain(infos, m => m.Contains("one"));
            }
            Assert.Contains(infos, m => m.Contains("one"));
        }

        [Fact]
        public void S2_DispatcherRunsQueuedWorkOnTheMainThread()
        {
            // The host initialized the dispatcher on this thread, so the test thread counts as the
            // main thread here.
            int mainThread = Thread.CurrentThread.ManagedThreadId;
            int ranOn = 0;
            object finished = null;
            // Invoke from the worker waits until the main thread ticks, runs the work there and
            // hands the result to the callback. The worker ends only after that, which is why
            // RunUntil waits for it to stop.
            var worker = new Thread(() => Dispatcher.Invoke(() => (object)(ranOn = Thread.CurrentThread.ManagedThreadId), r => finished = r));
            worker.Start();
            _host.RunUntil(() => !worker.IsAlive);
            Assert.Equal(mainThread, ranOn);
            Assert.Equal(mainThread, finished);
            bool inline = false;
            // Called from the main thread, Invoke runs the work inline.
            Dispatcher.Invoke(() => inline = true);
            Assert.True(inline);
            bool later = false;
            // InvokeAsync queues the work even on the main thread; the work runs at the next tick.
            Dispatcher.InvokeAsync(() => later = true);
            Assert.False(later);
            Dispatcher.TickOnMainThread();
            Assert.True(later);

            // An exception from work invoked on a background thread comes out of the main thread's
            // tick. RunUntil with a never-true condition therefore ends with
            // InvalidOperationException instead of a timeout.
            var thrower = new Thread(() => Dispatcher.Invoke(() => throw new InvalidOperationException("work failed"))) { IsBackground = true };
            thrower.Start();
            Assert.Throws<InvalidOperationException>(() => _host.RunUntil(() => false));
            // The throwing worker must still finish within two seconds; IsBackground keeps a stuck
            // worker from holding the process open.
            Assert.True(thrower.Join(2000));

            // With DispatcherSynchronous, both Invoke and InvokeAsync run the work at once on the
            // caller, even with a null callback, and Initialize refuses null.
            Dispatcher.Initialize(new DispatcherSynchronous());
            object ran = null;
            Dispatcher.InvokeAsync(() => ran = 1, null);
            Assert.Equal(1, ran);
            Dispatcher.Invoke(() => ran = 2, null);
            Assert.Equal(2, ran);
            Assert.Throws<ArgumentNullException>(() => Dispatcher.Initialize(null));
        }

        [Fact]
        public void S3_FuturesAndWaitableTasks()
        {
            IFuture<int> future = null;
            // With ProduceSourceStack on, a future records where it was started and exposes that
            // inside its work as CurrentFutureSourceStack, so the stack names this test method.
            // The flag is static, so it is switched off again.
            Future.ProduceSourceStack = true;
            string stack = null;
            Future.Process<int>(() => stack = Future.CurrentFutureSourceStack, f => future = f);
            // Process runs the work asynchronously and passes the finished future to the callback,
            // so the host has to pump frames.
            _host.RunUntil(() => future != null);
            Future.ProduceSourceStack = false;
            Assert.Equal(FutureState.Success, future.State);
            Assert.Contains(nameof(S3_FuturesAndWaitableTasks), stack);

            var failing = new Future<int>();
            Exception error = null;
            // After the failure only OnError runs; the OnSuccess handler would throw if it were
            // reached.
            failing.OnError(f => error = f.Error).OnSuccess(f => throw new Exception("not reached"));
            failing.Process(() => throw new InvalidOperationException("boom"));
            _host.RunUntil(() => error != null);
            int late = 0;
            // A handler added after the future completed runs at once and exactly once, so late is
            // 1 without any pumping.
            failing.OnComplete(f => late++);
            Assert.Equal(1, late);

            bool timedOut = false;
            bool finished = false;
            // Disposing the waiter at the end of the using block waits on its tasks. The first
            // task gets 50 ms while sleeping 2000, so it calls its timeout action; the second gets
            // -1 and is waited on until finished is set.
            using (var waiter = new BackgroundTaskWaiter())
            {
                new WaitableBackgroundTask(waiter, () => Thread.Sleep(2000), 50, () => timedOut = true);
                new WaitableBackgroundTask(waiter, () => { Thread.Sleep(100); finished = true; }, -1);
            }
            Assert.True(timedOut);
            Assert.True(finished);
        }

        [Fact]
        public void S4_AsyncJobsManagerKeepsAtMostMaxJobsInFlight()
        {
            int started = 0;
            int inFlight = 0;
            int maxInFlight = 0;
            Func<IEnumerator<IStoneAsyncOperation>> job = () => Job();
            // Each job counts itself as in flight across two waits, so jobs that overlap raise
            // maxInFlight.
            IEnumerator<IStoneAsyncOperation> Job()
            {
                maxInFlight = Math.Max(maxInFlight, ++inFlight);
                yield return new StoneAsyncOperationWait(0.05f);
                yield return new StoneAsyncOperationWait(0.01f);
                inFlight--;
            }
            // DoWork returns only when the run is over. With a limit of 2 and five starts allowed
            // by the counter, all five start, none remain in flight, and at most two ever overlap.
            new AsyncJobsManager(2, () => started < 5, () => { started++; return job(); }, () => false).DoWork();
            Assert.Equal(5, started);
            Assert.Equal(0, inFlight);
            Assert.Equal(2, maxInFlight);

            started = 0;
            // Here the start condition is always true and the last delegate stops the run once
            // three jobs have started, so started ends at 3.
            new AsyncJobsManager(2, () => true, () => { started++; return job(); }, () => started >= 3).DoWork();
            Assert.Equal(3, started);
        }

        [Fact]
        public void S5_CoroutinesAndAsyncOperations()
        {
            var steps = new List<int>();
            IEnumerator Counter() { steps.Add(1); yield return null; steps.Add(2); }
            // CouroutineRunnerDefault goes through CoroutineRunner, which the host pointed at its
            // player loop. After one frame the coroutine sits at its yield; after the next it has
            // finished.
            new CouroutineRunnerDefault().Run(Counter());
            _host.Frame();
            Assert.Equal(new[] { 1 }, steps);
            _host.Frame();
            Assert.Equal(new[] { 1, 2 }, steps);

            // The mock advances coroutines by hand: Step moves this one on and reports true here,
            // and FinishAll drives it to the end, adding the second 1, 2.
            var mock = new CoroutineRunnerMock();
            mock.Run(Counter());
            Assert.True(mock.Step());
            mock.FinishAll();
            Assert.Equal(new[] { 1, 2, 1, 2 }, steps);

            var token = new StoneAsyncOperationToken();
            var operation = new StoneAsyncOperation(token);
            bool called = false;
            // The callback waits for the token, so a frame before SetAsDone doesn't call it.
            operation.WaitOnMainThread(() => called = true);
            _host.Frame();
            Assert.False(called);
            // A thread marks the token done after 50 ms, and BlockUntilCompleteSlow blocks the
            // test thread until then. The callback still needs a later frame to run on the main
            // thread.
            new Thread(() => { Thread.Sleep(50); token.SetAsDone(); }).Start();
            operation.BlockUntilCompleteSlow();
            _host.RunUntil(() => called);

            // Wraps a Unity AsyncOperation. Once it is done, Progress reads 1 and GetYielder
            // returns a Unity AsyncOperation to yield on.
            var unity = new AsyncOperationUnity(AssetBundle.LoadFromMemoryAsync(new byte[] { 1 }));
            _host.RunUntil(() => unity.IsDone);
            Assert.Equal(1f, unity.Progress);
            Assert.IsAssignableFrom<UnityEngine.AsyncOperation>(unity.GetYielder());

            // With no runner set, CoroutineRunner.Run logs an error, which ends up in the host's
            // Errors queue.
            CoroutineRunner.OnRunCoroutine = null;
            CoroutineRunner.Run(Counter());
            Assert.Contains(_host.Errors, m => m.Contains("no coroutine runner"));
        }

        [Fact]
        public void S6_FileStorageSavesLoadsAndCleans()
        {
            FileStorage storage = FileStorage.Default;
            // The TTL of 10 goes into the file's metadata and is read back later as a number;
            // Convert.ToInt64 accepts whichever numeric type GetMeta returns.
            Assert.True(storage.SaveFile("a/text.txt", "hello", new Dictionary<string, object> { { FileStorage.META_TTL, 10 } }));
            // Saves three bytes starting at offset 1 of the array, so the file holds 1, 2, 3 and
            // its size is 3.
            Assert.True(storage.SaveFile("a/bytes.bin", new byte[] { 9, 1, 2, 3, 9 }, 1, 3, null, true, false));
            Assert.Equal(new byte[] { 1, 2, 3 }, storage.LoadFile("a/bytes.bin", true, false));
            Assert.Equal("hello", Encoding.UTF8.GetString(storage.LoadFile("a/text.txt")));
            var buffer = new byte[1];
            // length reports all 5 bytes of "hello", even though the buffer passed in by ref holds
            // only one.
            Assert.True(storage.LoadFile("a/text.txt", ref buffer, out int length));
            Assert.Equal(5, length);
            Assert.Equal(10L, Convert.ToInt64(storage.GetMeta("a/text.txt")[FileStorage.META_TTL]));
            Assert.Equal(new[] { "bytes.bin", "text.txt" }, storage.GetFilesForDirectory("a").Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(3, storage.GetFileSize("a/bytes.bin"));
            // Move succeeds to a free name and fails when the target already exists.
            Assert.True(storage.Move("a/bytes.bin", "a/moved.bin"));
            Assert.True(storage.SaveFile("a/bytes.bin", "x", null, true, false));
            Assert.False(storage.Move("a/bytes.bin", "a/moved.bin"));

            byte[] loaded = null;
            // The load starts in the save's completion callback, so it reads the finished file;
            // both steps need pumped frames.
            storage.SaveFileAsync("b/async.bin", new byte[] { 7 }, null, () => storage.LoadFileAsync("b/async.bin", d => loaded = d));
            _host.RunUntil(() => loaded != null);
            byte[] none = { 1 };
            // Loading a missing file calls back with null at once, before any frame runs.
            storage.LoadFileAsync("b/none.bin", d => none = d);
            Assert.Null(none);

            // With a fixed clock, UpdateMeta stamps the file at 100. By 200 its TTL of 10 has run
            // out (100 + 10 < 200), so RemoveOldFiles deletes it.
            storage.SetTimestamper(new FixedTime(100));
            storage.UpdateMeta("a/text.txt");
            storage.SetTimestamper(new FixedTime(200));
            storage.RemoveOldFiles();
            Assert.False(storage.FileExistsRelativePath("a/text.txt"));
            // Removes files directly in "a" whose names start with "moved"; the recursive variant
            // also searches subfolders and so finds b/async.bin.
            storage.RemoveFilesWithPrefix("a", "moved");
            Assert.False(storage.FileExistsRelativePath("a/moved.bin"));
            storage.RemoveFilesWithPrefixRecursive("async");
            Assert.False(storage.FileExistsRelativePath("b/async.bin"));
            Assert.True(storage.RemoveFile("a/bytes.bin"));
            Assert.True(storage.RemoveDirectory("a", true));
        }

        [Fact]
        public void S6_FileListCacheFollowsSavesAndRemovals()
        {
            FileStorage storage = FileStorage.Default;
            Assert.True(storage.SaveFile("old.txt", "old"));
            // The cache is turned on after old.txt was saved and still finds it, so it reflects
            // files already on disk.
            storage.UseFileListCache = true;
            Assert.True(storage.FileExistsRelativePath("old.txt"));
            foreach (string name in new[] { "a/moved1.txt", "a/sub/moved2.txt", "ab/moved3.txt" })
            {
                Assert.True(storage.SaveFile(name, "x"));
            }
            // The prefix removal doesn't descend into a/sub and leaves "ab" alone, even though
            // that folder's name starts with "a".
            storage.RemoveFilesWithPrefix("a", "moved");
            Assert.False(storage.FileExistsRelativePath("a/moved1.txt"));
            Assert.True(storage.FileExistsRelativePath("a/sub/moved2.txt"));
            Assert.True(storage.FileExistsRelativePath("ab/moved3.txt"));
            // The cache must follow saves, moves and removals; each is checked right after it
            // happens.
            Assert.True(storage.SaveFile("new.txt", "new"));
            Assert.True(storage.FileExistsAbsolutePath(storage.GetAbsolutePath("new.txt")));
            Assert.True(storage.Move("new.txt", "moved.txt"));
            Assert.Contains("moved.txt", storage.GetFilesForDirectory(""));
            Assert.True(storage.RemoveFile("moved.txt"));
            Assert.False(storage.FileExistsAbsolutePath(storage.GetAbsolutePath("moved.txt")));
        }

        [Fact]
        public void S6_FailedWriteIsReportedAfterRetries()
        {
            // A folder named "blocked" occupies the path, so saving a file there fails.
            Directory.CreateDirectory(Path.Combine(_host.Folder, "blocked"));
            // Without an internal-error callback, the failure is logged and lands in the host's
            // Errors queue.
            Assert.False(FileStorage.Default.SaveFile("blocked", "x", null, false, false));
            Assert.Contains(_host.Errors, m => m.Contains("file storage: cannot save file"));

            var reported = new List<string>();
            // FileStorage is initialized again on the same folder, and Default is given a
            // SharedObjects whose OnInternalError collects reports. The same failure is then
            // reported there exactly once.
            FileStorage.Initialize(_host.Folder);
            FileStorage.Default.SetSharedObjects(new SharedObjects { OnInternalError = reported.Add });
            Assert.False(FileStorage.Default.SaveFile("blocked", "x", null, true, false));
            Assert.Equal(new[] { "file storage: cannot save file" }, reported);
        }

        [Fact]
        public void S10_CollectionExtensions()
        {
            var list = new List<int> { 1, 2, 3 };
            var seen = new List<int>();
            // Each enumerates the list in order; the HashSet version below visits each element,
            // summing 4 and 5 to 9.
            foreach (int item in list.Each())
            {
                seen.Add(item);
            }
            Assert.Equal(list, seen);
            // The extension classes are called by name so their own methods run, rather than the
            // LINQ methods with the same names.
            Assert.Equal(2, ListExtensions.Count(list, x => x > 1));
            Assert.True(ListExtensions.All(list, x => x > 0));
            Assert.False(ListExtensions.Any(list, x => x > 5));
            Assert.Equal(2, ListExtensions.FirstOrDefault(list, x => x > 1));
            // AddUnique returns the list for chaining: 3 is already present and is skipped, 4 is
            // added, giving 4 items.
            Assert.Equal(3, list.AddUnique(3).AddUnique(4).Count - 1);
            var dict = new Dictionary<string, int> { { "a", 1 }, { "b", 2 } };
            Assert.Equal(1, DictionaryExtensions.Count(dict, kv => kv.Value > 1));
            Assert.Equal("b", DictionaryExtensions.FirstOrDefault(dict, kv => kv.Value > 1).Key);
            Assert.Contains("a", dict.ToStringFull());
            int sum = 0;
            foreach (int item in new HashSet<int> { 4, 5 }.Each())
            {
                sum += item;
            }
            Assert.Equal(9, sum);
        }

        [Fact]
        public void S6_AssetBundleStorageProvider()
        {
            var errors = new List<string>();
            // The provider keeps bundle data under "bundles" in FileStorage.Default and reports
            // problems through errors.Add.
            var provider = new AssetBundleStorageProvider("bundles", errors.Add, FileStorage.Default);
            // Saves two bytes starting at offset 1, so the stored data is 5, 6 and its size is 2.
            provider.SaveData("1_ab.unity3d", new byte[] { 0, 5, 6 }, 1, 2);
            Assert.True(provider.HasDataAndNotEmpty("1_ab.unity3d"));
            Assert.Equal(2, provider.GetDataSize("1_ab.unity3d"));
            Assert.True(provider.MoveDataFile("1_ab.unity3d", "2_ab.unity3d"));
            Assert.Equal(new[] { "2_ab.unity3d" }, provider.GetAllData().Select(Path.GetFileName));
            var buffer = new byte[8];
            // LoadData fills the caller's eight-byte buffer; only the first length bytes are data.
            Assert.True(provider.LoadData("2_ab.unity3d", ref buffer, out int length));
            Assert.Equal(new byte[] { 5, 6 }, buffer.Take(length));
            Assert.True(provider.DeleteData("2_ab.unity3d"));
            Assert.False(provider.HasData("2_ab.unity3d"));
            byte[] none = null;
            // A null buffer makes LoadData fail and report a message to the error callback.
            Assert.False(provider.LoadData("x", ref none, out length));
            Assert.Contains("dataStaticBuffer cannot be null", errors);
        }

        /// <summary>
        /// A pool object that counts how often it is taken and returned; the static counter gives
        /// each instance its own id for GetInstanceID.
        /// </summary>
        private sealed class Pooled : IPoolObject
        {
            private static int _ids;
            private readonly int _id = ++_ids;
            public int Taken, Returned;
            public void OnReturnedToPool() => Returned++;
            public void OnTakenFromPool() => Taken++;
            public void OnParentIsAboutToDestroy() { }
            public int GetInstanceID() => _id;
        }

        [Fact]
        public void S7_PoolsHandOutAndTakeBackObjects()
        {
            var made = new List<Pooled>();
            var destroyed = new List<IPoolObject>();
            var parented = new List<IPoolObject>();
            // The last delegate creates objects, so made lists each object the pools built;
            // destroyed collects what they destroy.
            var pools = new PoolsManager(parented.Add, destroyed.Add, prefab => { var p = new Pooled(); made.Add(p); return p; });
            // A pool of size 1 builds one object through the factory; the first GetPrefab hands
            // that object out and calls OnTakenFromPool on it.
            Assert.True(pools.InitializePool("units", new Pooled(), 1));
            Assert.Single(made);
            Pooled first = pools.GetPrefab<Pooled>("units");
            Assert.Same(made[0], first);
            Assert.Equal(1, first.Taken);
            // With the pool empty, the next request builds a second object.
            Pooled extra = pools.GetPrefab<Pooled>("units");
            Assert.Equal(2, made.Count);
            Assert.True(pools.ReturnToPool<Pooled>("units", first));
            Assert.Equal(1, first.Returned);
            // A returned object is handed out again on the next request.
            Assert.Same(first, pools.GetPrefab<Pooled>("units"));
            // Returning an object the pool never gave out sends it to the destroy delegate.
            pools.ReturnToPool<Pooled>("units", new Pooled());
            Assert.Single(destroyed);

            // Without the first delegate the manager stays uninitialized: creating a pool fails
            // and GetPrefab returns null.
            var broken = new PoolsManager(null, destroyed.Add, p => p);
            Assert.False(broken.IsInitialized);
            Assert.False(broken.InitializePool("units", new Pooled(), 1));
            Assert.Null(broken.GetPrefab<Pooled>("units"));
        }

        [Fact]
        public void S8_HashesHexAndBytes()
        {
            string md5 = Crypto.GenerateMD5("abc");
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", md5);
            // The offset-and-count overload, hashing bytes 1 to 3 of the array, must give the same
            // hex digest as the string.
            Assert.Equal(md5, Crypto.GenerateMD5(new byte[] { 0, 97, 98, 99 }, 1, 3));
            // HexToBytes turns the hex digest back into bytes so it can be compared against the
            // data.
            Assert.True(Crypto.IsMD5Machting(StringFormatter.HexToBytes(md5), Encoding.ASCII.GetBytes("abc")));
            // Applying EncryptDecrypt twice with the same key gives back the input.
            Assert.Equal(new byte[] { 1, 2 }, Crypto.EncryptDecrypt(Crypto.EncryptDecrypt(new byte[] { 1, 2 }, 7), 7));
            // An MD5 built from a prefix of the hex string matches any digest that starts with it.
            // IsOnlyBeginning is true for a shortened string and false for a full one.
            Assert.True(StoneMD5.FromString(md5).Match(StoneMD5.FromString("900150")));
            Assert.False(StoneMD5.FromString(md5).Match(StoneMD5.FromString("900151")));
            Assert.True(StoneMD5.FromString("900150983cd24fb0d6963f7d").IsOnlyBeginning);
            Assert.False(StoneMD5.FromString(md5).IsOnlyBeginning);
            // Each byte becomes two lowercase hex digits: 10 as 0a, 255 as ff.
            Assert.Equal("0aff", StringFormatter.BytesToHex(new byte[] { 10, 255 }));
            var clone = Converter.DeepClone(StoneMD5.FromString(md5));
            Assert.Equal(md5, clone.MD5String);
            var reader = new ArrayReader(new byte[] { 1, 0, 0, 0, 7, 8 });
            // ReadUInt32 takes four bytes, and LittleEndian reads 1, 0, 0, 0 as 1. After two more
            // bytes the reader is at the end, and any further read throws.
            Assert.Equal(1u, reader.ReadUInt32().LittleEndian());
            Assert.Equal(new byte[] { 7, 8 }, reader.ReadBytes(2));
            Assert.True(reader.IsAtTheEnd());
            Assert.ThrowsAny<Exception>(() => reader.ReadBytes(1));
            // This TrimStart removes a whole string prefix.
            Assert.Equal("world", "hello world".TrimStart("hello "));
        }

        [Fact]
        public void S9_ConversionAndJson()
        {
            // 0x50 shifted right by 4 is 5, the value GetBits is expected to give here.
            // ValueFromBits packs 1 and 2 into 4-bit fields: 2 shifted left by 4, plus 1, makes
            // 0x21.
            Assert.Equal(5u, Converter.GetBits(0x50u, 4, 1));
            Assert.Equal(0x21u, Converter.ValueFromBits(new uint[] { 1, 2 }, 4));
            // ConvertToObject narrows the long 7 to int, ConvertDictValueTo parses the string
            // "12", and TryConvertDictValueTo returns false for a missing key.
            Assert.Equal(7, Converter.ConvertToObject<int>(7L));
            var data = new Dictionary<string, object> { { "n", "12" } };
            Assert.Equal(12, Converter.ConvertDictValueTo<int>("n", data));
            int missing = 3;
            Assert.False(Converter.TryConvertDictValueTo("x", data, ref missing));
            Assert.Equal(new List<int> { 1, 2 }, Converter.ConvertToList<int>(new List<object> { 1L, 2L }));
            // After a round trip, JSON numbers come back as long, hence 1L. Malformed text fails
            // both IsValidData and TryDeserialize.
            string json = JsonHelper.Serialize(new Dictionary<string, object> { { "a", 1 } });
            Assert.True(JsonHelper.IsValidData(json));
            Assert.False(JsonHelper.IsValidData("{a"));
            Assert.True(JsonHelper.TryDeserialize(json, out Dictionary<string, object> back));
            Assert.Equal(1L, back["a"]);
            Assert.False(JsonHelper.TryDeserialize("{a", out back));
        }

        [Fact]
        public void S10_CollectionsAndLocks()
        {
            var queue = new Tornelia.Stone.Threading.ConcurrentQueue<int>();
            queue.Enqueue(1);
            queue.Enqueue(3);
            // EnqueueBefore puts the item ahead of the first element that matches, so 2 goes
            // before 3; with no match, 4 goes to the end.
            queue.EnqueueBefore(2, x => x > 2);
            queue.EnqueueBefore(4, x => x > 9);
            Assert.Equal(new[] { 1, 2, 3, 4 }, queue.ToArray());
            Assert.Equal(1, queue.Dequeue());
            // Add reports false for a duplicate, and CopySet returns the contents as a plain
            // HashSet.
            var set = new ConcurrentHashSet<string>();
            Assert.True(set.Add("a"));
            Assert.False(set.Add("a"));
            Assert.Equal(new HashSet<string> { "a" }, set.CopySet());
            var dict = new ConcurrentSortedDictionary<string, int>();
            // GetOrCreate runs the factory only for a missing key, so the second call keeps 5.
            Assert.Equal(5, dict.GetOrCreate("k", () => 5));
            Assert.Equal(5, dict.GetOrCreate("k", () => 6));
            var locks = new NamedLocksContainer();
            // The same name yields the same lock object; different names yield different ones.
            Assert.Same(locks.GetLock("x"), locks.GetLock("x"));
            Assert.NotSame(locks.GetLock("x"), locks.GetLock("y"));
            var hashSet = new SerializableHashSet<int> { 1, 2 };
            Assert.Equal(hashSet, Converter.DeepClone(hashSet));
        }

        [Fact]
        public void S11_RandomIsRepeatableAndProfilerLogs()
        {
            // Two generators with the same seed produce the same sequence.
            var a = new CrossPlatformRand(99);
            var b = new CrossPlatformRand(99);
            Assert.Equal(Enumerable.Range(0, 5).Select(_ => a.NextRange(1, 6)), Enumerable.Range(0, 5).Select(_ => b.NextRange(1, 6)));
            // Bounds given high to low still yield values between 1 and 3.
            Assert.All(Enumerable.Range(0, 50).Select(_ => a.NextRange(3, 1)), v => Assert.InRange(v, 1, 3));
            // A chance of 100 is true and a chance of 0 is false for these calls.
            Assert.True(a.ChancePercent(100));
            Assert.False(a.ChancePercent(0));
            // The profiling flag is static, so it is on only around Mark and Log. Log writes the
            // marks for id 5 into the host's Infos queue.
            AssetProfiler.IsProfilingEnabled = true;
            AssetProfiler.Mark(5, "downloaded");
            AssetProfiler.Log(5);
            AssetProfiler.IsProfilingEnabled = false;
            Assert.Contains(_host.Infos, m => m.Contains("downloaded"));
        }

        [Fact]
        public void S12_GameObjectExtensions()
        {
            var go = new GameObject();
            go.Deactivate();
            Assert.False(go.activeSelf);
            go.ChangeActive(true);
            Assert.True(go.activeSelf);
            Assert.False(go.Destroyed());
            Assert.False(go.transform.Destroyed());
            // A null GameObject counts as destroyed, and Activate on null returns without
            // throwing.
            Assert.True(((GameObject)null).Destroyed());
            ((GameObject)null).Activate();
        }

        /// <summary>
        /// xUnit calls this after each test. The host puts back a synchronous dispatcher, unhooks
        /// the coroutine runner and deletes its folder.
        /// </summary>
        public void Dispose()
        {
            _host.Dispose();
        }
    }
}
