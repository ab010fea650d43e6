/*
 * Holds the description of one downloadable asset in get-only properties set once by the
 * constructor: file and graphic IDs, packed size, MD5, graphics type and a predownload flag.
 * ToCurrentBundleInfo reduces it to an AssetBundleInfo carrying only the graphic ID and MD5.
 */
using System;

namespace Tornelia.Stone.Resources.AssetsDownloading
{
    [Serializable]
    public class AssetEntry
    {
        public int FileId { get; }
        public int GraphicId { get; }
        public int Size { get; }
        public MD5 MD5 { get; }
        public int GraphicsType { get; }
        public bool ShouldBePredownloaded { get; }

        /// <summary>
        /// shouldBePredownloaded defaults to true, so callers that omit it mark the asset for
        /// predownloading.
        /// </summary>
        public AssetEntry(int fileId, int graphicId, int size, MD5 md5, int type, bool shouldBePredownloaded = true)
        {
            FileId = fileId;
            GraphicId = graphicId;
            Size = size;
            MD5 = md5;
            GraphicsType = type;
            ShouldBePredownloaded = shouldBePredownloaded;
        }

        internal AssetBundleInfo ToCurrentBundleInfo()
        {
            return new AssetBundleInfo(GraphicId, MD5);
        }


        public override string ToString()
        {
            return $"GraphicsID: {GraphicId} FileID: {FileId} PackedMD5: {MD5.MD5String} PackedLength {Size}";
        }
    }
}
