/*
 * Downloads several assets in one request into a shared static buffer, then cuts the buffer into
 * one slice per entry and keeps only the slices whose MD5 matches. StartDownloading runs Process
 * on the background worker and completes the returned operation in a finally block, so IsFinished
 * and the token are set whether Process succeeds or throws. Process handles an empty list on its
 * own. Otherwise Download blocks the worker thread until the remote provider's completion callback
 * fires, and Parse runs only if that callback did not flag failure. Callers read the results from
 * DownloadedEntries, HasFailed and DownloadingException.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Tornelia.Stone.Logging;
using Tornelia.Stone.Resources.Internal;
using Tornelia.Stone.Threading;
using Tornelia.Stone.Utils;
using Zenject;

namespace Tornelia.Stone.Resources.AssetsDownloading.Internal
{
    internal class AssetsBulkDownloader : IAssetsBulkDownloader
    {
        public bool IsFinished { get; private set; }

        public bool HasFailed { get; private set; }

        public Exception DownloadingException { get; private set; }

        public ReadOnlyCollection<AssetData> DownloadedEntries { get; private set; }

        public event Action<int> DownloadingProgressChanged = e => { };

        public AssetsBulkDownloader
        (
            IRemoteDataProvider remoteDataProvider, 
            IBackgroundWorker backgroundWorker, 
            Parameters parameters
        )
        {
            // MemberwiseClone is shallow. Reassigning fields on the caller's Parameters later does
            // not affect this downloader, but the asset collection and the buffer reference are
            // still shared with the caller.
            _parameters = parameters.Clone();
            _remoteDataProvider = remoteDataProvider;
            _backgroundWorker = backgroundWorker;
        }

        public StoneAsyncOperation StartDownloading()
        {
            var asyncOpToken = new StoneAsyncOperationToken();
            var asyncOp = new StoneAsyncOperation(asyncOpToken);

            _backgroundWorker.ExecuteOnBackgroundThread(() =>
            {
                try
                {
                    Process();
                }
                catch (Exception e)
                {
                    // Exceptions thrown by Process, including Parse's length check, end up here.
                    // For these, DownloadingException is set, whereas a null download only sets
                    // HasFailed.
                    HasFailed = true;
                    Log.Info($"AssetBulkDownloader failed: {e}");
                    DownloadingException = e;
                }
                finally
                {
                    Log.Info("AssetBulkDownloader finished");
                    // The result fields are assigned before IsFinished is set and the token is
                    // completed, so they are in place by the time completion is signalled.
                    IsFinished = true;
                    asyncOpToken.SetAsDone();
                }
            });

            return asyncOp;
        }

        private void Process()
        {
            if (_parameters.AssetsToDownload.Count == 0)
            {
                // With no assets, the buffer is marked empty and an empty list is exposed instead
                // of leaving DownloadedEntries null.
                _parameters.StaticBuffer.Buffer.DataLength = 0;
                DownloadedEntries = new List<AssetData>().AsReadOnly();
                return;
            }

            Download();

            // Download reports a null payload only through HasFailed. In that case Parse is
            // skipped and DownloadedEntries stays null.
            if (HasFailed)
            {
                return;
            }

            Parse();
        }

        private void Download()
        {
            // File ids are joined with underscores and replace the "_ids_" placeholder, and
            // exactly one trailing slash is kept. For example, ids 12 and 34 with "host/_ids_"
            // give "host/12_34/".
            string idsString = "";
            foreach (AssetEntry entry in _parameters.AssetsToDownload)
            {
                idsString += entry.FileId + "_";
            }

            idsString = idsString.TrimEnd('_');
            string uri = _parameters.Uri.Replace("_ids_", idsString);
            uri = uri.TrimEnd('/') + "/";

            // The worker thread waits on this event until the completion callback calls Set. The
            // using declaration disposes the event only after WaitOne returns.
            using var obtainEvent = new ManualResetEvent(false);

            LogInfo("Downloading assets: " + uri);
            _remoteDataProvider.ObtainStaticData(uri, (data, length) =>
            {
                if (data == null)
                {
                    LogInfo("Downloading assets bulk failed");
                    HasFailed = true;
                }
                else
                {
                    DownloadingProgressChanged(length);
                    LogInfo("Downloading assets bulk succeeded");
                }

                obtainEvent.Set();
            }, (l, f) =>
            {
                // The progress callback reports a long byte count, which is cast to int before
                // being forwarded to DownloadingProgressChanged.
                DownloadingProgressChanged((int)l);
            }, _parameters.StaticBuffer.Buffer, false);

            obtainEvent.WaitOne();
        }

        private void Parse()
        {
            // The declared sizes must add up exactly to the bytes received. For example, sizes 100
            // and 50 require a DataLength of 150. Otherwise this throws, and StartDownloading
            // turns the exception into HasFailed.
            long expectedEntriesBytes = _parameters.AssetsToDownload.Sum(x => x.Size);
            long actualEntriesBytes = _parameters.StaticBuffer.Buffer.DataLength;

            if (expectedEntriesBytes != _parameters.StaticBuffer.Buffer.DataLength)
            {
                throw new Exception($"Invalid data length. Expected: {expectedEntriesBytes} Actual: {actualEntriesBytes}");
            }

            var validationList = new List<AssetData>(_parameters.AssetsToDownload.Count);
            int currentOffset = 0;

            // Slices are laid out back to back in list order, so sizes 100 and 50 give the ranges
            // [0,100) and [100,150).
            for (int i = 0; i < _parameters.AssetsToDownload.Count; i++)
            {
                AssetEntry entry = _parameters.AssetsToDownload[i];

                int startOffset = currentOffset;
                currentOffset += entry.Size;
                int endOffset = currentOffset;

                string dataMD5 = Crypto.GenerateMD5(_parameters.StaticBuffer.Buffer.Data, startOffset, (endOffset - startOffset));
                var calculatedMD5 = MD5.FromString(dataMD5);
                MD5 expectedStart = entry.MD5;
                // On a mismatch the entry is only logged and left out, so DownloadedEntries can be
                // shorter than AssetsToDownload. currentOffset has already advanced, which keeps
                // later slices aligned.
                if (calculatedMD5.Match(expectedStart))
                {
                    validationList.Add(new AssetData(entry, startOffset, endOffset));
                }
                else
                {
                    LogInfo($"Calculated MD5 beginning does not match expected beginning. Expected beginning: {expectedStart} Actual calculated: {calculatedMD5}");
                }
            }

            DownloadedEntries = validationList.AsReadOnly();
        }

        private void LogInfo(string text)
        {
            Log.Info(text);
        }

        internal class Parameters
        {
            public ReadOnlyCollection<AssetEntry> AssetsToDownload;
            public StaticBufferRef StaticBuffer;
            public string Uri;

            public Parameters Clone()
            {
                return (Parameters)MemberwiseClone();
            }
        }

        private readonly IRemoteDataProvider _remoteDataProvider;
        private readonly IBackgroundWorker _backgroundWorker;
        private readonly Parameters _parameters;
    }
}
