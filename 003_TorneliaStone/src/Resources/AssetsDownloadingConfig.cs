namespace Tornelia.Stone.Resources
{
    /// <summary>
    /// Limits for pack-loading process.
    /// Increase/decrease these values to improve loading speed, but dramatically effects frame rate
    /// </summary>
    public class AssetsDownloadingConfig
    {
        /// <summary>
        /// Maximal simultaneous bundle downloadings.
        /// </summary>
        public int MaxParallelDownloadingJobs = 4;
        
        /// <summary>
        /// Total memory that can be used for Asset Bundles loading in bytes.
        /// Process takes total size of still downloading or allocated bundles,
        /// and wait when some of them get unloaded.
        /// This field is protection from memory overbooking.
        /// </summary>
        public int AssetsDownloadingMemoryBudget = 20 * 1024 * 1024;
    }
}
