/*
 * Downloads a list of asset entries on a background thread in batches and saves each downloaded
 * asset as it arrives. Every asset carries a status: GetAssetsBatch takes New assets and marks
 * them Downloading, and SingleDownloadJob marks them Downloaded or sets them back to New for a
 * later batch. Two locks guard the shared asset statuses and the list of batches in flight.
 * Progress is the sum of bytes reported by live batches, and a failed download halves the batch
 * size before the assets are retried.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Tornelia.Stone.Logging;
using Tornelia.Stone.Threading;
using Tornelia.Stone.Utils;
using Tornelia.Stone.Utils.AsyncOperations;
using Zenject;

namespace Tornelia.Stone.Resources.AssetsDownloading.Internal
{
	internal sealed class AssetsDownloadingProcess : IAssetsDownloadingProcess
	{
		internal class Parameters
		{
			public ReadOnlyCollection<AssetEntry> AssetsToDownload;
			public string AssetDownloadUri;

			public Parameters Clone()
			{
				// The copy is shallow, so AssetsToDownload is shared with the caller while scalar
				// changes such as MaxBulksAssetsCount stay local to this process.
				return (Parameters) this.MemberwiseClone();
			}

			public int MaxConcurrentDownloads = 4;
			public int DownloadingMemoryBudget = 20 << 20; // 20 MB
			public bool ParallelDownloadingAndSaving = true;
			public int MaxBulksAssetsCount = 100;
			public int MaxUrlLength = 1500;
			/// <summary>
			/// 3 &lt;&lt; 20 is 3,145,728 bytes.
			/// </summary>
			public int DecompressedAssetBufferSize = 3 << 20;
			/// <summary>
			/// An asset that fails more than this many times, here on its 16th failure, makes the
			/// job throw.
			/// </summary>
			public int MaxAssetRetryCount = 15;
			public float FailWaitTime = 2f;
		}

		private class Batch
		{
			/// <summary>
			/// Holds the latest cumulative byte count reported by this batch's downloader and is
			/// overwritten on each report.
			/// </summary>
			public int DownloadedBytes = 0;
			public AssetInfo[] AssetsToDownload;
		}

		private class AssetInfo
		{
			public int RetryCount = 0;
			public AssetStatus CurrentStatus = AssetStatus.New;
			public AssetEntry Asset;
		}

		private enum AssetStatus
		{
			New,
			Downloading,
			Downloaded
		};

		private readonly IBackgroundWorker _backgroundWorker;
		private readonly IAssetsBulkDownloaderFactory _downloaderFactory;
		private readonly AssetsSaver _assetsSaver;
		private readonly Settings _settings;
		private readonly Parameters _parameters;
		private readonly int _singleBatchMemoryBudget;
		private readonly StaticBuffersContainer _downloadingBuffers;
		private readonly AssetInfo[] _assetsToDownload;
		public bool IsFinished { get; private set; }
		public bool HasErrors { get; private set; }
		public Exception Exception { get; private set; }
		public bool IsAborted { get; private set; }

		private readonly object _assetsLeftSync = new object();
		private readonly List<Batch> _assetsBatches = new List<Batch>();
		private readonly object _assetsBatchesSync = new object();

		[Zenject.Inject]
		public AssetsDownloadingProcess(IBackgroundWorker backgroundWorker, IAssetsBulkDownloaderFactory downloaderFactory,
			AssetsSaver assetsSaver, Settings settings, Parameters parameters)
		{
			_parameters = parameters.Clone();
			// With the defaults, 20,971,520 / 4 gives a 5,242,880-byte budget per batch, and one
			// static buffer of that size is made for each concurrent download.
			_singleBatchMemoryBudget = parameters.DownloadingMemoryBudget / parameters.MaxConcurrentDownloads;
			_downloadingBuffers = new StaticBuffersContainer(parameters.MaxConcurrentDownloads,
				_singleBatchMemoryBudget);
			_backgroundWorker = backgroundWorker;
			_downloaderFactory = downloaderFactory;
			_assetsSaver = assetsSaver;
			_settings = settings;
			_assetsToDownload = _parameters.AssetsToDownload
				.Select(x => new AssetInfo {Asset = x})
				.ToArray();
		}

		public void StartDownloading()
		{
			// Any exception from Download is stored in Exception and HasErrors. IsFinished is set
			// in finally, so it becomes true on success, error and abort alike.
			_backgroundWorker.ExecuteOnBackgroundThread(() =>
			{
				try
				{
					Log.Info("Executing Downloading on thread: " + Thread.CurrentThread.ManagedThreadId);
					Download();
				}
				catch (Exception e)
				{
					Exception = e;
					HasErrors = true;
				}
				finally
				{
					IsFinished = true;
				}
			});
		}

		private void Download()
		{
			// The jobs manager gets the concurrency limit, GotMoreWork as its work check, a
			// factory that takes the next batch and wraps it in SingleDownloadJob, and the abort
			// flag.
			var asyncJobManager = new AsyncJobsManager(_parameters.MaxConcurrentDownloads, GotMoreWork, () =>
				{
					var batch = GetAssetsBatch();
					return SingleDownloadJob(batch);
				},
				() => IsAborted);
			asyncJobManager.DoWork();
		}

		private bool GotMoreWork()
		{
			lock (_assetsLeftSync)
			{
				return _assetsToDownload.Where(x => x.CurrentStatus == AssetStatus.New).ToArray().Length != 0;
			}
		}

		private IEnumerator<IStoneAsyncOperation> SingleDownloadJob(Batch batch)
		{
			if (IsAborted)
			{
				yield break;
			}
			StaticBufferRef buffer;
			// If every buffer is in use, the job ends at once without downloading.
			if (!_downloadingBuffers.TryObtainBuffer(out buffer))
			{
				Log.Stat("Could not obtain static buffer");
				// No more buffers available
				yield break;
			}
			using (buffer)
			{
				var parameters = new AssetsBulkDownloader.Parameters
				{
					AssetsToDownload = batch.AssetsToDownload.Select(x => x.Asset).ToList().AsReadOnly(),
					StaticBuffer = buffer,
					Uri = _parameters.AssetDownloadUri
				};
				var downloader = _downloaderFactory.Construct(parameters);
				// Progress for this batch is kept on the batch itself so CalculateDownloadedBytes
				// can add it up.
				downloader.DownloadingProgressChanged += i => { batch.DownloadedBytes = i; };

				// Lock and add batch to current list
				lock (_assetsBatchesSync)
				{
					_assetsBatches.Add(batch);
				}

				// Start and wait for download entries
				yield return downloader.StartDownloading();

				// If aborted jump to finished
				if (IsAborted)
				{
					yield break;
				}
				if (downloader.HasFailed)
				{
					string exceptionStr = downloader.DownloadingException?.ToString() ?? "";
					Log.Info("Downloading failed: " + exceptionStr);
					// The batch size halves on each failure, for example 100, 50, 25, and so on
					// down to 1, but never below 1. The failed batch is dropped from the progress
					// list, so its bytes no longer count.
					int newCount = Math.Max(1, _parameters.MaxBulksAssetsCount / 2);
					Log.Info("Changing MaxBulkAssetCount from: " + _parameters.MaxBulksAssetsCount + " to: " + newCount);
					_parameters.MaxBulksAssetsCount = newCount;
					lock (_assetsBatchesSync)
					{
						_assetsBatches.Remove(batch);
					}
					Log.Info("Waiting for '" + _parameters.FailWaitTime + "' sec before retry...");
					yield return new StoneAsyncOperationWait(_parameters.FailWaitTime);
				}
				IEnumerable<AssetData> downloadedEntries = downloader.DownloadedEntries;
				if ((downloadedEntries == null) || downloader.HasFailed)
				{
					// After a failure the entry list is empty, so the loop below sends every asset
					// in the batch back to New and bumps its retry count.
					downloadedEntries = Enumerable.Empty<AssetData>();
				}
				SaveDownloadedEntries(downloadedEntries, buffer);

				// Check if all assets were downloaded
				var assetsInfos = batch.AssetsToDownload;
				foreach (var queuedAsset in assetsInfos)
				{
					bool success = false;
					// An asset counts as downloaded only if some returned entry's ParentEntry
					// equals its AssetEntry.
					if (downloadedEntries.Any(downloadedAsset => downloadedAsset.ParentEntry == queuedAsset.Asset))
					{
						queuedAsset.CurrentStatus = AssetStatus.Downloaded;
						success = true;
					}
					if (!success)
					{
						queuedAsset.CurrentStatus = AssetStatus.New;
						queuedAsset.RetryCount++;
						if (queuedAsset.RetryCount > _parameters.MaxAssetRetryCount)
						{
							throw new Exception("Too many assets downloading retries. Asset: " + queuedAsset.Asset);
						}
					}
				}
			}
		}

		private void SaveDownloadedEntries(IEnumerable<AssetData> downloadedEntries, StaticBufferRef staticBuffer)
		{
			Log.Info("Saving assets on Thread: " + Thread.CurrentThread.ManagedThreadId);
			foreach (var assetData in downloadedEntries)
			{
				SaveAsset(assetData, staticBuffer);
			}
		}

		public int CalculateDownloadedBytes()
		{
			lock (_assetsBatchesSync)
			{
				// Batches that succeeded stay in the list, so the total keeps growing across
				// batches and falls only when a failed batch is removed.
				return _assetsBatches.Sum(x => x.DownloadedBytes);
			}
		}

		public void Abort()
		{
			IsAborted = true;
		}

		private void SaveAsset(AssetData assetData, StaticBufferRef staticBuffer)
		{
			_assetsSaver.Save(assetData, staticBuffer);
		}

		private Batch GetAssetsBatch()
		{
			int urlLength = 0;
			int totalSize = 0;
			var bucket = new List<AssetInfo>();
			lock (_assetsLeftSync)
			{
				// Assets are marked Downloading under the same lock that selects them, so
				// concurrent calls never put one asset into two batches.
				var assetsToDownload = _assetsToDownload.Where(x => x.CurrentStatus == AssetStatus.New).ToArray();
				Log.Info("assetsToDownload count: " + assetsToDownload.Length);
				foreach (var asset in assetsToDownload)
				{
					// Limits are checked before adding, so the last asset added can push urlLength
					// past MaxUrlLength.
					if ((urlLength >= _parameters.MaxUrlLength) ||
						(bucket.Count >= _parameters.MaxBulksAssetsCount))
					{
						Log.Info("Ending batch. UrlLength: " + urlLength + " max: " + _parameters.MaxUrlLength +
								" AssetsCount: " + bucket.Count + " max: " + _parameters.MaxBulksAssetsCount);
						break;
					}
					totalSize += asset.Asset.Size;
					// The first asset is always taken even if it exceeds the budget. With a
					// 5,242,880-byte budget and two 3 MB assets, the second pushes the total to 6
					// MB, and the batch holds one asset.
					if (bucket.Count > 0 && totalSize >= _singleBatchMemoryBudget)
					{
						// Batch would exceed its memory budget
						Log.Info("Ending batch. TotalSize: " + totalSize + " max: " + _singleBatchMemoryBudget);
						break;
					}
					bucket.Add(asset);
					urlLength++;
					// URL length is estimated as one separator plus the FileId digits. FileIds 123
					// and 45678 give 1+3=4, then 4+1+5=10.
					urlLength += asset.Asset.FileId.ToString().Length;
					asset.CurrentStatus = AssetStatus.Downloading;
				}
			}
			return new Batch
			{
				AssetsToDownload = bucket.ToArray()
			};
		}
	}
}
