/*
 * Groups the persistent settings used for asset downloading, each created through the injected
 * ISettingFactory under a fixed key. Store and Clear are passed straight to that factory, so they
 * act on whatever the factory manages, not only on these settings.
 */
using System;
using System.Collections.Generic;
using Tornelia.Stone.Logging;
using Tornelia.Stone.Resources.AssetsDownloading;
using Zenject;

namespace Tornelia.Stone.Utils
{
    public class Settings
    {
        /// <summary>
        /// Serializable pair of a graphics id and an MD5 fragment.
        /// </summary>
        [Serializable]
        public class AssetData
        {
            public int GraphicsId;
            public string MD5Fragment;
        }

        public static Settings Instance { get; internal set; }

        [Inject]
        internal Settings(ISettingFactory settingFactory)
        {
            _settingFactory = settingFactory;

            // Only NewAssetsCRC and WereOldBundlesConverted get defaults ("-" and false); the
            // others use the factory's default-less form.
            NewAssetsCRC = settingFactory.Create("gs_new_assets_crc", "-");
            AssetsListURI = settingFactory.Create<string>("gs_assets_list_uri");
            AssetsDownloadURI = settingFactory.Create<string>("gs_assets_download_uri");
            CachedAssetsListCRC = settingFactory.Create<string>("gs_cached_assets_list_crc");
            CachedAssetsList = settingFactory.Create<List<AssetEntry>>("gs_cached_assets_list");
            WereOldBundlesConverted = settingFactory.Create("gs_were_old_bundles_converted", false);
        }

        public ISetting<string> NewAssetsCRC { get; }
        public ISetting<string> AssetsListURI { get; }
        public ISetting<string> AssetsDownloadURI { get; }
        public ISetting<string> CachedAssetsListCRC { get; }
        public ISetting<List<AssetEntry>> CachedAssetsList { get; }
        public ISetting<bool> WereOldBundlesConverted { get; }

        private readonly ISettingFactory _settingFactory;

        public void Store()
        {
            _settingFactory.Store();
        }
        public void Clear()
        {
            _settingFactory.Clear();
        }
    }
}
