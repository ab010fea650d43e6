/*
 * Describes one asset's slice of a shared download buffer as the half-open byte range from
 * StartOffet up to, but not including, EndOffset.
 */
namespace Tornelia.Stone.Resources.AssetsDownloading.Internal
{
    internal class AssetData
    {
        public AssetData(AssetEntry entry, int startOffset, int endOffset)
        {
            ParentEntry = entry;
            StartOffet = startOffset;
            EndOffset = endOffset;
        }

        public AssetEntry ParentEntry { get; }

        public int StartOffet { get; }

        public int EndOffset { get; }

        public int Length => EndOffset - StartOffet;
    }
}
