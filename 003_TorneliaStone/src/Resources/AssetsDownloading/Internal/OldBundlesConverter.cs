/*
 * Moves bundle files stored under an older naming scheme to the file names the current asset
 * entries use. FindOldBundles scans every stored data file name with a regex that extracts a
 * graphic id and an MD5. ConvertOldBundles then matches each old bundle to the new list by graphic
 * id, requires the MD5 values to match, and moves the file. It returns null when no old bundles
 * exist. Otherwise it returns the bundle infos that were moved successfully, which may be an empty
 * list. Failed moves are counted and reported as a single stat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Tornelia.Stone.Extensions;
using Tornelia.Stone.Logging;
using Tornelia.Stone.Resources.Internal;
using Zenject;

namespace Tornelia.Stone.Resources.AssetsDownloading.Internal
{
    internal class OldBundlesConverter : IOldBundlesConverter
    {
        [Inject]
        public OldBundlesConverter(SharedObjects shared)
        {
            _shared = shared;
        }

        public List<AssetBundleInfo> ConvertOldBundles(AssetEntry[] newAssetsList)
        {
            Log.Info($"Converting old bundles...");

            List<OldBundle> oldBundles = FindOldBundles();
            Log.Info($"Found: {oldBundles.Count} old bundles");

            if (oldBundles.Count == 0)
            {
                return null;
            }

            var validationResult = new List<AssetBundleInfo>();

            int conversionErrors = 0;
            string lastErrorMsg = null;

            foreach (OldBundle oldBundle in oldBundles)
            {
                // The first entry with the same graphic id is used. Old bundles with no matching
                // entry, or with a different MD5, are skipped and left where they are.
                AssetEntry entry = newAssetsList.FirstOrDefault(x => x.GraphicId == oldBundle.GraphicID);
                if (entry == null)
                {
                    continue;
                }

                if (!entry.MD5.Match(oldBundle.MD5))
                {
                    continue;
                }

                AssetBundleInfo newInfo = entry.ToCurrentBundleInfo();
                // MoveDataFile's result decides the outcome. Failures are counted, but only the
                // last message is kept for the stat.
                if (_shared.Storage.MoveDataFile(oldBundle.FileName, newInfo.FileName))
                {
                    validationResult.Add(newInfo);
                }
                else
                {
                    conversionErrors++;
                    lastErrorMsg = $"Could not convert old bundle: '{oldBundle.FileName}' to: '{newInfo.FileName}'";
                }
            }

            if (conversionErrors > 0)
            {
                Log.Stat("Some old bundles conversion failed", $"Count: {conversionErrors} Last message: '{lastErrorMsg}'");
            }

            return validationResult;
        }

        private List<OldBundle> FindOldBundles()
        {
            HashSet<string> allFiles = _shared.Storage.GetAllData();
            // Storage returning null is treated the same as having no files.
            if (allFiles == null)
            {
                return new List<OldBundle>();
            }

            var bundles = new List<OldBundle>();
            foreach (string file in allFiles.Each())
            {
                try
                {
                    // For example, "12.android.9f3a.unity3d" matches with id "12" and md5 "9f3a".
                    // Names that do not match are ignored.
                    Match matcher = _oldBundleFileNameRegex.Match(file);
                    if (!matcher.Success)
                    {
                        continue;
                    }

                    var oldBundle = new OldBundle
                    {
                        FileName = file,
                        GraphicID = int.Parse(matcher.Groups["id"].Value),
                        MD5 = MD5.FromString(matcher.Groups["md5"].Value)
                    };
                    bundles.Add(oldBundle);
                }
                catch (Exception e)
                {
                    // A parse failure, such as an id too large for int, only logs a stat and skips
                    // that file, so the rest of the scan continues.
                    Log.Stat($"Exception while trying to convert old bundle file: '{file}'", $"Exception: {e}");
                }
            }

            return bundles;
        }

        private class OldBundle
        {
            public string FileName;
            public int GraphicID;
            public MD5 MD5;
        }

        private readonly SharedObjects _shared;
        private readonly Regex _oldBundleFileNameRegex = new Regex(@"(?<id>[0-9]+)\.(?<platform>[a-z_]+)\.(?<md5>[a-z0-9]+).unity3d");
    }
}
