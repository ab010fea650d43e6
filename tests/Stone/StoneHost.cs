using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Tornelia.Stone.Logging;
using Tornelia.Stone.Resources;
using Tornelia.Stone.Threading;
using Tornelia.Stone.Utils;
using UnityEngine;

namespace Tornelia.Tests.Stone
{
    /// <summary>
    /// A timestamp source that always answers the time it was made with.
    /// </summary>
    public sealed class FixedTime : ITimestampGenerator
    {
        private readonly double _time;
        public FixedTime(double time) { _time = time; }
        public double GetTimestamp() => _time;
    }

    /// <summary>
    /// Does the host's part for a test, as the game would in Unity: a temporary storage folder,
    /// the log, the main-thread dispatcher and the coroutine player loop, pumped frame by frame.
    /// </summary>
    public sealed class StoneHost : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "tornelia-tests-" + Guid.NewGuid().ToString("N"));
        public readonly MonoBehaviour PlayerLoop = new MonoBehaviour();
        public readonly ConcurrentQueue<string> Infos = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<string> Warnings = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<string> Errors = new ConcurrentQueue<string>();
        public Action EachFrame;

        public StoneHost(bool dispatcher = true)
        {
            Directory.CreateDirectory(Folder);
            FileStorage.Initialize(Folder);
            Log.Initialize(new Log.Config
            {
                IsVerboseMode = () => true,
                LogInfo = m => Infos.Enqueue(m.ToString()),
                LogWarning = m => Warnings.Enqueue(m.ToString()),
                LogError = m => Errors.Enqueue(m.ToString())
            });
            if (dispatcher)
            {
                Dispatcher.InitializeOnMainThread();
            }
            CoroutineRunner.OnRunCoroutine = PlayerLoop.StartCoroutine;
        }

        public void Frame()
        {
            Dispatcher.TickOnMainThread();
            PlayerLoop.RunFrame();
            EachFrame?.Invoke();
            Thread.Sleep(5);
        }

        /// <summary>
        /// Runs frames until done holds; fails the test after the timeout.
        /// </summary>
        public void RunUntil(Func<bool> done, double seconds = 20)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > seconds)
                {
                    throw new TimeoutException("condition not met in " + seconds + " s");
                }
                Frame();
            }
        }

        public void Dispose()
        {
            Dispatcher.Initialize(new DispatcherSynchronous());
            CoroutineRunner.OnRunCoroutine = null;
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
