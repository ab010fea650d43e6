/*
 * Stand-in for the Unity engine's asset bundles, textures and bundle cache. A bundle loads from
 * any file or data that is there and not empty; its contents are not read, as nothing here
 * renders them.
 */
using System.IO;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private AssetBundle()
        {
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            return new AssetBundleCreateRequest(Task.Run(() =>
                File.Exists(path) && new FileInfo(path).Length > 0 ? new AssetBundle() : null));
        }

        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary)
        {
            return new AssetBundleCreateRequest(Task.FromResult(binary != null && binary.Length > 0 ? new AssetBundle() : null));
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        private readonly Task<AssetBundle> _load;

        internal AssetBundleCreateRequest(Task<AssetBundle> load) : base(load)
        {
            _load = load;
        }

        public AssetBundle assetBundle
        {
            get { return _load.IsCompleted ? _load.Result : null; }
        }
    }

    public enum TextureFormat
    {
        ARGB32 = 5
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
        }

        /// <summary>
        /// Any non-empty data loads here; Unity's LoadImage returns false for data that is not a
        /// PNG or JPG image.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            return data != null && data.Length > 0;
        }
    }

    public static class Caching
    {
        public static bool ClearCache()
        {
            return true;
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b)
        {
            return a > b ? a : b;
        }

        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        public static float Min(float a, float b)
        {
            return a < b ? a : b;
        }
    }
}
