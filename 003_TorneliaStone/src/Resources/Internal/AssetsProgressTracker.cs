using System;
using UnityEngine;

namespace Tornelia.Stone.Resources.Internal
{
	using Logging;

	/// <summary>
	/// This class triggers delegates with progress parameters.
	/// Provides a method for AssetBundleManager to call,
	/// which will in turn, calculate value from zero to one for all AssetBundles, that are currently being downloaded.
	/// </summary>
	internal class AssetsProgressTracker : IDisposable
	{
		private SharedObjects		_shared;
		private int					_assetsToDownloadCount;
		private float				_previousProgress;

		public event Action<int>	OnDownloadsLeft;
		public event Action<float> 	TotalProgressDelegate;

		public AssetsProgressTracker (SharedObjects shared)
		{
			this._shared = shared;
		}

		public void Dispose()
		{
			this._shared = null;
			this.OnDownloadsLeft = null;
			this.TotalProgressDelegate = null;
		}

		public void StartMeasureProgress()
		{
			this._previousProgress = 0.0f;
			this._assetsToDownloadCount = _shared.BundleManager.TotalPriorityQueuedCount() + _shared.BundleManager.GetCurrentlyDownloadingCount();
		}

		public void ResetTotalProgress()
		{
			this._assetsToDownloadCount = 0;
			this._previousProgress = 0.0f;
			this.TotalProgressDelegate = null;
			this.OnDownloadsLeft = null;
		}

		public void CalculateTotalAssetsProgress()
		{
			if (this.TotalProgressDelegate == null && this.OnDownloadsLeft == null)
				return;

			if (_assetsToDownloadCount == 0 || _previousProgress > 0.9999f)
			{
				this.TotalProgressDelegate?.Invoke(1.0f);
				OnDownloadsLeft?.Invoke(0);
				return;
			}

			int priorityQueueCount = _shared.BundleManager.TotalPriorityQueuedCount();
			int currentlyDownloadingCount = _shared.BundleManager.GetCurrentlyDownloadingCount();
			this._assetsToDownloadCount = Mathf.Max(this._assetsToDownloadCount, priorityQueueCount + currentlyDownloadingCount);

			int currentMaximumDownloadCount = this._assetsToDownloadCount;

			float totalAssetsQueued = currentMaximumDownloadCount - priorityQueueCount - currentlyDownloadingCount;

			float totalDownloadingAssetsProgress = 0.0f;
			for (int x = 0; x < currentlyDownloadingCount; x++)
				totalDownloadingAssetsProgress += _shared.BundleManager.GetBundleDownloadProgress(x);
			
			float totalDownloadingAssetsProgressPerBundle = (1.0f / currentMaximumDownloadCount) * totalDownloadingAssetsProgress;
			float progress = (float)(totalAssetsQueued / currentMaximumDownloadCount + totalDownloadingAssetsProgressPerBundle);
			progress = Mathf.Min(1.0f, Mathf.Max(0.0f, progress));

			// progress should never go back
			progress = Mathf.Max(progress, _previousProgress);

			this.TotalProgressDelegate?.Invoke(progress);
			this.OnDownloadsLeft?.Invoke(priorityQueueCount + currentlyDownloadingCount);
			this._previousProgress = progress;
		}

		/// <summary>
		/// Important - remove tracker if it is no longer needed AssetsTracker searches for delegate to make sure tracking is unnecessary
		/// </summary>
		/// <returns><c>true</c>, if there is some subscriber for progress or downloads left, <c>false</c> otherwise.</returns>
		public bool HasProgressDelegate()
		{
			return this.TotalProgressDelegate != null || this.OnDownloadsLeft != null;
		}
	}
}
