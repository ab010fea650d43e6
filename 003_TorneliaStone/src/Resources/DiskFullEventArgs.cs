/*
 * Event data for a disk-full save failure, with a flag saying whether it is critical.
 */
using System;

namespace Tornelia.Stone.Resources
{
    public class DiskFullEventArgs : EventArgs
    {
        public bool IsCritical { get; }

        public DiskFullEventArgs(bool isCritical)
        {
            IsCritical = isCritical;
        }
    }
}
