/*
 * Holds optional delegates that report download progress, installation start and installation
 * progress.
 */
using System;

namespace Tornelia.Stone.Resources
{
    public class PackDownloadingCallbacks
    {
        public Action<float> OnDownloadingProgress;
        public Action OnInstallationStarted;
        public Action<float> OnInstallationProgress;
    }
}
