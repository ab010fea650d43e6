/*
 * Describes one asset bundle by graphics id, MD5 fragment and an optional size, and derives its
 * cached file name from the id and MD5.
 */
namespace Tornelia.Stone.Resources
{
    public class AssetBundleInfo
    {
        public int GraphicsId { get; }
        public MD5 MD5Fragment { get; }
        public int? Size { get; }
        public string FileName { get; }

        public AssetBundleInfo(int graphicsId, MD5 md5, int? size = null)
        {
            GraphicsId = graphicsId;
            MD5Fragment = md5;
            Size = size;

            // For example, id 42 gives "42_<md5 text>.unity3d".
            FileName = $"{graphicsId}_{md5}.unity3d";
        }

        public override string ToString()
        {
            return $"AssetBundleInfo, GraphicsId: {GraphicsId} MD5: {MD5Fragment} FileName: {FileName}";
        }
    }
}
