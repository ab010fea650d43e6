/*
 * Fetches the assets list through AssetsListDownloader from HostURI plus the configured relative
 * URI. When the callback gets null entries it retries up to LIST_DOWNLOAD_RETRY_LIMIT times. A
 * received list is indexed by GraphicId and its sizes are summed into AssetsDownloadingManager.
 * The CRC being fetched is recorded, and one one-shot delegate reports success or failure.
 * _isDownloading blocks overlapping requests. CheckForUpdates starts a download only when the CRC
 * differs from the stored one or the update is forced. _shared comes from the constructor and is
 * cleared by Dispose, after which downloads stop at the Remote null check.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Zenject;

namespace Tornelia.Stone.Resources.Internal
{
	using Utils;
	using Threading;
	using Logging;
	using AssetsDownloading;
    using AssetsDownloading.Internal;

    internal class AssetsListProcessor : IAssetsListProcessor
    {
		/// <summary>
		/// One-shot: TriggerGotAssetsListOnce invokes it and then sets it to null, so a subscriber
		/// hears only one result. CheckForUpdates replaces any existing subscriber instead of
		/// adding to it.
		/// </summary>
		public event Action<bool> GotAssetsListOnceDelegate;

        /// <summary>
        /// A request fails once retyCount exceeds this value. Counting 0 for the first request plus
        /// retries 1 to 10, at most 11 requests are made.
        /// </summary>
        public const int LIST_DOWNLOAD_RETRY_LIMIT = 10;

        public bool HasDownloadedList { get; private set; }
        /// <summary>
        /// Set only after a list has been processed. It starts as null, so IsAssetsUpdateRequired
        /// returns true for any non-null CRC until the first success.
        /// </summary>
        public string DownloadedListCRC { get; private set; }
        /// <summary>
        /// Sticky: CheckForUpdates ORs each result into it, and nothing here resets it.
        /// </summary>
        public bool WasListUpdated { get; private set; }

        /// <summary>
        /// Keyed by GraphicId. A duplicate GraphicId within one list makes Dictionary.Add throw
        /// inside ProcessAssetsList.
        /// </summary>
        private readonly Dictionary<int, AssetEntry> _graphics = new Dictionary<int, AssetEntry>();
        private SharedObjects _shared;
        private readonly Settings _settings;
        readonly AssetsListDownloader _listDownloader;

        bool _isDownloading;
        /// <summary>
        /// Holds the CRC of the request in flight. It is copied to DownloadedListCRC only when
        /// entries arrive.
        /// </summary>
        string _downloadingAssetsCRC;

        [Inject]
        public AssetsListProcessor(SharedObjects shared, Settings settings, AssetsListDownloader listDownloader)
        {
            _shared = shared;
            _settings = settings;
            _listDownloader = listDownloader;
        }

        public void Dispose()
        {
            _shared = null;
			GotAssetsListOnceDelegate = null;
        }

        public void DownloadAssetsList(string newAssetsCRC)
        {
            if (_isDownloading)
            {
                Log.Info("Already downloading assets list!");
                return;
            }

            string uri = _settings.AssetsListURI.Get();

            if (string.IsNullOrEmpty(uri))
            {
                _shared.OnInternalError?.Invoke("Assets list URI is empty");
                return;
            }

            ResourcesManager.Log(
                    "=== ASSET BUNDLE DOWNLOADER | DOWNLOAD ASSETS LIST: ",
                    uri
            );

            // Set before the request starts, so calls made while it runs are rejected. Every
            // failure path below clears it again.
            _isDownloading = true;
            _downloadingAssetsCRC = newAssetsCRC;

            try
            {
                // False means the request never started, because of the retry limit or a null
                // Remote. True only means a request was issued; the outcome arrives through the
                // delegate.
                if (!DownloadAssetsListInternal(uri, newAssetsCRC))
                {
                    Log.Info($"DownloadAssetsList failed. {nameof(DownloadAssetsList)} returned false");
                    _isDownloading = false;
                    TriggerGotAssetsListOnce(false);
                    return;
                }
            }
            catch (Exception e)
            {
                _isDownloading = false;
                Log.Error("Error while downloading assets list", "Exception " + e);
                TriggerGotAssetsListOnce(false);
            }
        }

        public int GetTotalCount()
        {
            return _graphics.Count;
        }

        public AssetEntry GetGraphics(int id)
        {
            // TryGetValue leaves entry at its default value when id is absent, so callers get that
            // default rather than an exception.
            _graphics.TryGetValue(id, out var entry);
            return entry;
        }

        void TriggerGotAssetsListOnce(bool success)
        {
			Log.Info($"{nameof(TriggerGotAssetsListOnce)} success: {success}");
			this.GotAssetsListOnceDelegate?.Invoke(success);
			this.GotAssetsListOnceDelegate = null;
        }

        /// <summary>
        /// Replaces the whole index with the new list. Example: sizes 100, 200 and 50 set
        /// TotalPacksToDownloadBytes to 350.
        /// </summary>
        void ProcessAssetsList(AssetEntry[] assets)
        {
			ResourcesManager.Log("=== ASSET BUNDLE DOWNLOADER | GOT ASSETS LIST: ", assets.Length);

            ClearGraphicsList();
            _graphics.Clear();

            for (int i = 0, max = assets.Length; i < max; i++)
            {
                var asset = assets[i];

                _graphics.Add(asset.GraphicId, asset);
            }

            _shared.AssetsDownloadingManager.TotalPacksToDownloadBytes = assets.Sum(x => x.Size);
        }

        private void ClearGraphicsList()
        {
			ResourcesManager.Log("=== ASSET BUNDLE DOWNLOADER | CLEAR GRAPHICS LIST");

            _graphics.Clear();
        }



        bool DownloadAssetsListInternal(string uri, string newAssetsCRC)
        {
            if (string.IsNullOrEmpty(uri))
            {
                this._shared.OnInternalError?.Invoke("`uri` parameter cannot be null or empty!");
                return false;
            }

            // Plain concatenation, with no separator added. For example, HostURI "cdn/" plus
            // "list.bin" gives "cdn/list.bin", and a null HostURI leaves just the relative URI.
            uri = this._shared.HostURI + uri;


            return DownloadAssetPackAssetsList(uri, newAssetsCRC);
        }

        /// <summary>
        /// Retries are issued from inside the downloader callback by calling this method again with
        /// the count incremented. Each retry therefore starts only after the previous answer
        /// arrives.
        /// </summary>
        bool DownloadAssetPackAssetsList(string uri, string newAssetsCRC, int retyCount = 0)
        {

            if (retyCount > LIST_DOWNLOAD_RETRY_LIMIT)
            {
                this._shared.OnInternalError.Invoke($"{nameof(DownloadAssetPackAssetsList)} failed after too many retries");
                return false;
            }

            if (retyCount > 0)
            {
                Log.Info($"Retrying {nameof(DownloadAssetPackAssetsList)}... Retry #" + retyCount);
            }

            if (_shared?.Remote == null)
            {
                Log.Info("_shared Remote is null");
                return false;
            }

            _listDownloader.DownloadAssetsList(entries =>
            {

                if (entries == null)
                {
                    Log.Info("Assets list downloading failed, retrying");
                    // When the retry cannot even start, such as past the limit, the download is
                    // ended here and failure is reported once.
                    if (!DownloadAssetPackAssetsList(uri, newAssetsCRC, ++retyCount))
                    {
                        _isDownloading = false;
                        TriggerGotAssetsListOnce(false);
                    }
                    return;
                }

                ProcessAssetsList(entries);

                // The flag is cleared and the CRC stored before the delegate fires. A subscriber
                // that calls CheckForUpdates from its callback therefore sees no download running
                // and the new CRC.
                this._isDownloading = false;

                Log.Info("Downloaded new AssetsListCRC: " + this._downloadingAssetsCRC + " (old CRC: " + this.DownloadedListCRC + ")");
                this.DownloadedListCRC = this._downloadingAssetsCRC;

                TriggerGotAssetsListOnce(true);

                // The barriers around HasDownloadedList make the processed list and CRC visible to
                // other threads before they read the flag as true.
                System.Threading.Thread.MemoryBarrier();
                this.HasDownloadedList = true;
                System.Threading.Thread.MemoryBarrier();

            }, uri, newAssetsCRC);

            return true;
        }

        public AssetEntry[] GetList()
        {
            // Returns a new array in dictionary enumeration order, so changing the array does not
            // affect the index.
            return this._graphics?.Values.ToArray();
        }

        /// <summary>
        /// triggerOnce receives false straight away when a download is running, or when the CRC
        /// matches and forced is false. Otherwise it receives the download result, which is also
        /// ORed into WasListUpdated.
        /// </summary>
        public void CheckForUpdates(Action<bool> triggerOnce, string newAssetsCRC, bool forced)
        {
            if (_isDownloading)
            {
                Log.Info("Cannot check for assets list updates: already downloading");
                triggerOnce(false);

                return;
            }

            if (!IsAssetsUpdateRequired(newAssetsCRC) && !forced)
            {
                triggerOnce(false);
                return;
            }

            this.GotAssetsListOnceDelegate = (x) =>
            {
                this.WasListUpdated |= x;
                triggerOnce(x);
            };

            this.DownloadAssetsList(newAssetsCRC);
        }

        public bool IsAssetsUpdateRequired(string newAssetsCRC)
        {
            // Ordinal string inequality, so null and an empty string count as different CRCs.
            bool required = newAssetsCRC != DownloadedListCRC;

            if (required)
            {
                Log.Info("Is assets list update is required. DownloadedListCRC: '" + DownloadedListCRC + "' NewCRC: '" + newAssetsCRC + "'");
            }

            return required;
        }

    }
}
