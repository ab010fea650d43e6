/*
 * Gathers network health data into snapshots for diagnosis. PerformBasicDiagnostics runs a
 * rate-limited batch of probes (pings, name lookups, HTTP checks, a public IP lookup) on a
 * background Future, stores the result in NetworkSnapshot and raises events so outside code can
 * add its own data. PerformRequestSnapshot captures request-level state on the calling thread
 * right away. It then waits on a background thread for a basic snapshot, copies its session ID and
 * raises the request events. One lock serializes diagnostic runs, and a second lock guards the
 * completion callbacks, which are gathered from all callers and fired together when a run ends.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using UnityEngine;
using Tornelia.Stone.Utils;
using Tornelia.Stone.Logging;
using Tornelia.Stone.Threading;

namespace Tornelia.Stone.Network
{
    public class NetworkDiagnostics
    {
        /// <summary>
        /// Rate limiting and session ID reuse are kept per instance, so callers sharing this one
        /// share them.
        /// </summary>
        public static NetworkDiagnostics Instance { get; } = new NetworkDiagnostics();

        public const int PING_COUNT = 5;
        /// <summary>
        /// Seconds that must pass since the last basic snapshot before a non-forced run produces a
        /// new one.
        /// </summary>
        public const int MIN_SNAPSHOTS_INTERVAL = 60; // in seconds
        public const int PING_TIMEOUT = 2500; // in millis
        public const int NETWORK_RESPONSE_TIMEOUT = 5000; // in millis
        /// <summary>
        /// Longest time PerformRequestSnapshot waits for a basic run to signal before it continues
        /// with whatever snapshot exists.
        /// </summary>
        public const int SNAPSHOT_TIMEOUT = 35000; // in millis

        private readonly object _diagnosticsSync = new object();
        private readonly object _snapshotPerformedSync = new object();
        /// <summary>
        /// Combined completion callback from every PerformBasicDiagnostics caller since the last
        /// finished run; it is guarded by _snapshotPerformedSync and cleared after each invoke.
        /// </summary>
        private Action _snapshotPerformed;

        #region Events

        /// <summary>
        /// Each event starts with an empty delegate, so it can be raised with no subscribers and
        /// without a null check.
        /// </summary>
        public event EventHandler<NetworkBasicSnapshotEventArgs> OnPerformingBasicSnaphot = delegate { };
        public event EventHandler<NetworkBasicSnapshotEventArgs> OnDoneBasicSnapshot = delegate { };

        public event EventHandler<NetworkRequestSnapshotEventArgs> OnPerformingRequestSnapshot = delegate { };
        public event EventHandler<NetworkRequestSnapshotEventArgs> OnDoneRequestSnapshot = delegate { };

        public event EventHandler OnRemoteDataProviderError = delegate { };

        #endregion Events

        #region Properties

        public bool IsNowDiagnosing { get; private set; }=  false;
        public bool WasDiagnosed { get; private set; } = false;
        public NetworkBasicSnapshot NetworkSnapshot { get; private set; }

        public Func<bool> ShouldPerformSnapshots { get; set; }

        #endregion Properties

        #region Internal

        public void InvokeOnRemoteDataProviderError()
        {
            OnRemoteDataProviderError(this, EventArgs.Empty);
        }

        public void PerformBasicDiagnostics(bool force = false, Action ended = null)
        {
            // Evaluated later inside the lock, not here, so the decision sees WasDiagnosed and
            // NetworkSnapshot as left by any run that finished while this one waited. With a
            // snapshot taken 45 seconds ago and force false, it returns false and the run is
            // skipped.
            Func<bool> canPerformSnapshot = () => (!WasDiagnosed || force) || HasEnoughTimePasedForResend();


            if (ended != null)
            {
                // Registered before the Future is queued, so a run already in progress fires this
                // callback when it finishes, possibly before this call's own run happens.
                lock (_snapshotPerformedSync)
                {
                    _snapshotPerformed += ended;
                }
            }

            new Future<object>().Process(() =>
            {
                lock (_diagnosticsSync)
                {
                    try
                    {
                        IsNowDiagnosing = true;
                        // Publishes the flag write to other threads reading IsNowDiagnosing, which
                        // do not take the lock.
                        Thread.MemoryBarrier();

                        // A skipped run still reaches finally, so waiting callers are released
                        // even when no new snapshot is taken.
                        if (!canPerformSnapshot())
                        {
                            IsNowDiagnosing = false;
                            return null;
                        }

                        Log.Info("Performing network basic diagnostics snapshot...");
                        NetworkSnapshot = SnapshotBasicDiagnostics();

                        try
                        {
                            // Passes a null waiter because the snapshot's task waiter has already
                            // been disposed at this point.
                            OnDoneBasicSnapshot(this, new NetworkBasicSnapshotEventArgs(NetworkSnapshot, null));
                        }
                        catch (Exception e)
                        {
                            LogFatalError("Exception on OnDoneNetworkSnapshot event: " + e);
                        }

                        Log.Info("Network basic diagnostics finished!");

                        IsNowDiagnosing = false;
                        WasDiagnosed = true;

                        Thread.MemoryBarrier();
                        return null;

                    }
                    finally
                    {
                        //Slight hack - we do this in finally in case user generating snapshot explodes
                        lock (_snapshotPerformedSync)
                        {
                            // Fires every accumulated callback once and then clears them, so a
                            // later run does not call them again.
                            _snapshotPerformed?.Invoke();
                            _snapshotPerformed = null;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// True when no snapshot exists, or when the snapshot time and now differ by more than
        /// MIN_SNAPSHOTS_INTERVAL seconds in either direction. A snapshot 61 seconds old gives
        /// true; one exactly 60 seconds old gives false.
        /// </summary>
        private bool HasEnoughTimePasedForResend()
        {
            if (NetworkSnapshot == null)
            {
                return true;
            }

            DateTime snapshotTime = NetworkSnapshot.SnapshotUTCTime;
            DateTime now = DateTime.UtcNow;
            return Math.Abs((snapshotTime - now).TotalSeconds) > MIN_SNAPSHOTS_INTERVAL;
        }

        public void LogFatalError(string error)
        {
            Log.Error("Network Snapshot Error", error);
        }

        /// <summary>
        /// Fills the request snapshot in three stages: immediate state on the calling thread, then
        /// the caller's callback, then background work that needs a basic snapshot. An exception
        /// from the callback is stored in the snapshot instead of reaching the caller.
        /// </summary>
        public void PerformRequestSnapshot(Action<NetworkRequestSnapshot> generatingSnapshotCallback)
        {
            var snapshot = new NetworkRequestSnapshot();
            SnapshotRequestDiagnosticsImmediate(snapshot);

            try
            {
                generatingSnapshotCallback(snapshot);
            }
            catch (Exception e)
            {
                snapshot.AddAuxiliaryInfo("Snapshot generating callback failed", e + "");
            }

            new Future<object>().Process(() =>
            {
                var waitHandle = new ManualResetEvent(false);

                // Not forced, so within 60 seconds of the last basic run no new probes are made
                // and the existing snapshot's session ID is reused.
                PerformBasicDiagnostics(false, () => waitHandle.Set());

                // After 35 seconds without a signal this continues anyway with whatever
                // NetworkSnapshot holds, which may come from an earlier run.
                if(!waitHandle.WaitOne(SNAPSHOT_TIMEOUT))
                {
                    Log.Warning("PerformBasicDiagnostics timeout");
                }

                Thread.MemoryBarrier();
                // Without a basic snapshot the request snapshot is abandoned, and
                // OnDoneRequestSnapshot is never raised for it.
                if(NetworkSnapshot == null)
                {
                    Log.Warning("PerformBasicDiagnostics seems to have never produced a result");
                    return null;
                }

                SnapshotRequestDiagnostics(snapshot);
                try
                {
                    OnDoneRequestSnapshot(this, new NetworkRequestSnapshotEventArgs(snapshot));
                }
                catch (Exception e)
                {
                    LogFatalError($"Exception on OnDoneRequestSnapshot: {e}");
                }

                Log.Info("Network request diagnostics finished!");
                return null;
            });
        }

        /// <summary>
        /// Links the request snapshot to the current basic session, then lets handlers add their
        /// data. An exception from a handler is logged and recorded as auxiliary info instead of
        /// propagating.
        /// </summary>
        private void SnapshotRequestDiagnostics(NetworkRequestSnapshot snapshot)
        {
            try
            {
                if(NetworkSnapshot == null)
                {
                    Log.Warning("NetworkSnapshot is null. Could not obtain SessionID");
                }
                else
                {
                    snapshot.SessionID = NetworkSnapshot.SessionID;
                }

                OnPerformingRequestSnapshot(this, new NetworkRequestSnapshotEventArgs(snapshot));
            }
            catch (Exception e)
            {
                LogFatalError("Fatal error while generating network request snapshot: " + e);
                snapshot.AddAuxiliaryInfo("Snapshot generating failed", "Exception: " + e);
            }
        }

        /// <summary>
        /// Reads the request factory's live state on the caller's thread, so it reflects the moment
        /// of the request and not a later background time.
        /// </summary>
        private void SnapshotRequestDiagnosticsImmediate(NetworkRequestSnapshot snapshot)
        {
            try
            {
                snapshot.SnapshotUTCTime = DateTime.UtcNow;
                snapshot.TimeSinceStartup = Utils.Time.SecondsSinceStartup;
                snapshot.AliveNetworkRequests = WebRequestFactory.Default.GetAliveRequestsUris();
                snapshot.MaxAliveConnections = WebRequestFactory.Default.MaxAliveConnections;
                snapshot.WebRequestApi = WebRequestFactory.Default.CurrentApi;
            }
            catch (Exception e)
            {
                LogFatalError("Fatal error while generating immediate network request snapshot: " + e);
                snapshot.AddAuxiliaryInfo("Snapshot generating failed", "Exception: " + e);
            }
        }

        /// <summary>
        /// Builds a new basic snapshot by starting each probe as a task on one
        /// BackgroundTaskWaiter, with each task writing its own snapshot field through a callback.
        /// Handlers of OnPerformingBasicSnaphot receive the same waiter and can add their own
        /// tasks.
        /// </summary>
        private NetworkBasicSnapshot SnapshotBasicDiagnostics()
        {
            try
            {
                var mainStopwatch = Stopwatch.StartNew();

                var snapshot = new NetworkBasicSnapshot();

                using(var waiter = new BackgroundTaskWaiter())
                {
                    //Network tests
                    PingAddress("google.com", PING_COUNT, snapshot.AddAuxiliaryInfo, waiter, res => snapshot.GooglePingTrials = res);

                    OnPerformingBasicSnaphot(this, new NetworkBasicSnapshotEventArgs(snapshot, waiter));

                    //we set session id to be the same as last session
                    //if we still don't have snapshot session id we need to generate new one
                    if (NetworkSnapshot != null)
                    {
                        snapshot.SessionID = NetworkSnapshot.SessionID;
                    }
                    else
                    {
                        snapshot.SessionID = Guid.NewGuid().ToString();
                    }

                    GetMyIP(snapshot.AddAuxiliaryInfo, waiter, res => snapshot.IPAddress = res);

                    CanResolveHost("google.com", waiter, res => snapshot.CanResolveGoogleHost = res);
                    CanResolveHost("tornelia.example", waiter, res => snapshot.CanResolverTorneliaHost = res);

                    // Each HTTP test runs under a 5 second limit; on timeout a note is added to
                    // the auxiliary info.
                    new WaitableBackgroundTask(waiter, () => snapshot.GoogleBlankPageTestSucceeded = GoogleBlankPageTest(snapshot.AddAuxiliaryInfo), NETWORK_RESPONSE_TIMEOUT, () => snapshot.AddAuxiliaryInfo("GoogleBlankPageTest failed", "Timeout"));
                    new WaitableBackgroundTask(waiter, () => snapshot.MicrosoftNCSITestSucceeded = MicrosoftNCSITest(snapshot.AddAuxiliaryInfo), NETWORK_RESPONSE_TIMEOUT, () => snapshot.AddAuxiliaryInfo("MicrosoftNCSITest failed", "Timeout"));

                    // Stamped after the probe tasks are started but not necessarily finished. This
                    // is the time HasEnoughTimePasedForResend measures from.
                    snapshot.SnapshotUTCTime = DateTime.UtcNow;


                    Dispatcher.Invoke(()=>snapshot.HavePublicAddress = HavePublicAddress(snapshot.AddAuxiliaryInfo));
                }

                mainStopwatch.Stop();
                // Measured after the using block, so the duration includes disposing the waiter as
                // well as scheduling the probes.
                snapshot.SnapshotGenerationDuration = (int)mainStopwatch.Elapsed.TotalMilliseconds;

                return snapshot;
            }
            catch (Exception e)
            {
                // A thread abort yields null instead of a fallback snapshot; the caller stores
                // that null as NetworkSnapshot, dropping the earlier session ID.
                if (e is ThreadAbortException) return null;

                LogFatalError("Fatal error while generating snapshot: " + e);
                // The fallback snapshot keeps the session ID chain unbroken and carries the
                // exception text as auxiliary info.
                var snapshot = new NetworkBasicSnapshot();

                //we set session id to be the same as last session
                //if we still don't have snapshot session id we need to generate new one
                if (NetworkSnapshot != null)
                {
                    snapshot.SessionID = NetworkSnapshot.SessionID;
                }
                else
                {
                    snapshot.SessionID = Guid.NewGuid().ToString();
                }

                snapshot.AddAuxiliaryInfo("Snapshot generating failed", "Exception: " + e);
                return snapshot;
            }
        }

        bool GoogleBlankPageTest(Action<string, string> auxOutput)
        {
            try
            {
                using (var wc = new WebClient())
                {
                    string htmlCode = wc.DownloadString("http://www.google.com/blank.html");
                    // Succeeds only when the page body is empty after trimming whitespace; any
                    // content counts as failure.
                    return htmlCode.Trim() == "";
                }
            }
            catch (Exception e)
            {
                auxOutput("GoogleBlankPageTest failed", string.Format("Exception:\n {0}", e.Message));
                return false;
            }
        }

        bool MicrosoftNCSITest(Action<string, string> auxOutput)
        {
            try
            {
                using (var wc = new WebClient())
                {
                    string htmlCode = wc.DownloadString("http://www.msftncsi.com/ncsi.txt");
                    // Succeeds only when the trimmed body is exactly this text.
                    return htmlCode.Trim() == "Microsoft NCSI";
                }
            }
            catch (Exception e)
            {
                auxOutput("MicrosoftNCSITest failed", string.Format("Exception:\n {0}", e.Message));
                return false;
            }
        }

        bool HavePublicAddress(Action<string, string> auxOutput)
        {
            try
            {
                return UnityEngine.Network.HavePublicAddress();
            }
            catch (Exception e)
            {
                auxOutput("HavePublicAddress failed", string.Format("Exception:\n {0}", e.Message));
                return false;
            }
        }

        /// <summary>
        /// Lists DNS server addresses from every network interface, removing duplicates shared
        /// between interfaces.
        /// </summary>
        private string[] CollectDNSAddresses()
        {
            var addresses = new System.Collections.Generic.List<string>();
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface inf in interfaces)
            {
                IPAddressCollection dnsAddressess = inf.GetIPProperties().DnsAddresses;
                if (dnsAddressess.Count > 0)
                {
                    foreach (IPAddress dns in dnsAddressess)
                    {
                        addresses.Add(dns.ToString());
                    }
                }
            }
            return addresses.Distinct().ToArray();
        }

        void GetMyIP(Action<string, string> auxOutput, BackgroundTaskWaiter waiter, Action<string> finishedCallback)
        {
            new WaitableBackgroundTask(
                waiter,
                () =>
                {
                    try
                    {
                        using (var wc = new WebClient())
                        {
                            // link to check IP
                            const string ipCheckURL = "http://checkip.dyndns.org/";
                            string htmlCode = wc.DownloadString(ipCheckURL);
                            // Takes the text after the first colon, up to the next '<', and trims
                            // it; for a body "...Address: X</body>" the result is "X". On any
                            // failure, including a body without a colon, the callback gets an
                            // empty string.
                            string ip = htmlCode.Split(':')[1].Split('<')[0].Trim();
                            finishedCallback(ip);
                        }
                    }
                    catch (Exception e)
                    {
                        auxOutput("GetMyIP failed", string.Format("Exception:\n {0}", e.Message));
                        finishedCallback("");
                    }
                },
                NETWORK_RESPONSE_TIMEOUT,
                () => auxOutput("GetMyIP failed", "Timeout"));
        }

        /// <summary>
        /// Reports whether the name resolves to at least one address, and any lookup exception
        /// reports false. No timeout action is given, so a timed-out lookup adds no auxiliary note.
        /// </summary>
        public static void CanResolveHost(string address, BackgroundTaskWaiter waiter, Action<bool> finishedCallback)
        {
            new WaitableBackgroundTask(
                waiter,
                () =>
                {
                    try
                    {
                        IPHostEntry host = Dns.GetHostEntry(address);
                        finishedCallback(host.AddressList.Any());
                    }
                    catch
                    {
                        finishedCallback(false);
                    }
                },
                NETWORK_RESPONSE_TIMEOUT,
                null);
        }


        public static string PrepareAddressToPing(string address)
        {
            if (address == null)
            {
                return null;
            }

            var trimChars = new[] { '/' };
            return address.ToLower().TrimStart("http://").TrimStart("https://").Trim(trimChars).Split('/').First().Trim(trimChars);
        }

        public static void PingAddress(string address, int count, Action<string, string> auxOutput, BackgroundTaskWaiter waiter, Action<int[]> finishedCallback)
        {
            // Slots start at -1, the same value a failed ping returns, so results handed over on
            // timeout show unfinished pings as failures.
            var results = new int[count];
            for (int i = 0; i < count; i++)
            {
                results[i] = -1;
            }

            // The batch limit is ten ping timeouts (25 seconds), enough for five pings at up to
            // 2.5 seconds each plus name lookups.
            new WaitableBackgroundTask(
                waiter,
                () =>
                {
                    address = PrepareAddressToPing(address);
                    if (!string.IsNullOrEmpty(address))
                    {
                        for (int i = 0; i < count; i++)
                        {
                            results[i] = PerformPing(address, auxOutput);
                        }
                    }

                    finishedCallback(results);
                },
                PING_TIMEOUT * 10,
                () =>
                {
                    // The timeout passes the same array the task writes into, so entries may still
                    // change after this callback.
                    finishedCallback(results);
                    auxOutput("Ping failed", "Timeout. Address: " + address);
                });
        }

        /// <summary>
        /// Resolves a host name to its first address unless the input is already an IP. It then
        /// runs a Unity ping as a coroutine and blocks this thread until the coroutine signals;
        /// PingAddress calls it from a background task. Any exception, including one captured when
        /// the coroutine starts, is recorded and returned as -1.
        /// </summary>
        static int PerformPing(string address, Action<string, string> auxOutput)
        {
            try
            {
                IPAddress ipAddress;
                if (!IPAddress.TryParse(address, out ipAddress))
                {
                    ipAddress = Dns.GetHostEntry(address).AddressList.First();
                }

                var pingResults = new PingResults();
                using var resHandle = new ManualResetEvent(false);

                CoroutineRunner.Run(PeformPingCorutine(ipAddress.ToString(), pingResults, resHandle));
                resHandle.WaitOne();

                if (pingResults.Error != null)
                {
                    throw pingResults.Error;
                }

                return pingResults.Result;
            }
            catch (Exception e)
            {
                auxOutput("Ping failed", string.Format("Exception while performing ping on address: {0}:\n {1}", address, e.Message));
                return -1;
            }
        }


        private class PingResults
        {
            public Exception Error = null;
            public int Result = -1;
        }

        /// <summary>
        /// Polls the ping once per frame and stops with ping.time when it is done, or with -1 once
        /// 2.5 seconds have passed. It sets the event on each of these exits and on a failed start,
        /// so PerformPing's wait ends.
        /// </summary>
        private static IEnumerator PeformPingCorutine(string target, PingResults pingResults, ManualResetEvent finishedEvent)
        {
            Stopwatch sw;
            UnityEngine.Ping ping;
            try
            {
                sw = Stopwatch.StartNew();
                ping = new UnityEngine.Ping(target);
            }
            catch (Exception e)
            {
                pingResults.Error = e;

                finishedEvent.Set();
                yield break;
            }

            while (true)
            {
                if (ping.isDone)
                {
                    pingResults.Result = ping.time;
                    break;
                }
                if (sw.Elapsed.TotalMilliseconds > PING_TIMEOUT)
                {
                    pingResults.Result = -1;
                    break;
                }

                yield return null;
            }

            finishedEvent.Set();
        }

        /// <summary>
        /// Runs a trace route with only PING_TIMEOUT (2.5 seconds) as its limit. An exception
        /// passes null to the callback and records the details as auxiliary info.
        /// </summary>
        public static void PerformTracert(string address, Action<string, string> auxOutput, BackgroundTaskWaiter waiter, Action<TracertResult> finishedCallback)
        {
            new WaitableBackgroundTask(
                waiter,
                () =>
                {
                    try
                    {
                        TracertResult result = Tracert.PerformTracert(address);
                        finishedCallback(result);
                    }
                    catch (Exception e)
                    {
                        auxOutput("Tracert fail", string.Format("Exception while performing tracert {0}", e));
                        finishedCallback(null);
                    }
                },
                PING_TIMEOUT,
                null);
        }

        #endregion Internal
    }
}
