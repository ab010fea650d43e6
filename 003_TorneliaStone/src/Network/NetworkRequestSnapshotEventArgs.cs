/*
 * Carries a request snapshot to handlers both while it is being filled and once it is finished.
 */
using System;

namespace Tornelia.Stone.Network
{
    public class NetworkRequestSnapshotEventArgs : EventArgs
    {
        public NetworkRequestSnapshot Snapshot { get; }

        public NetworkRequestSnapshotEventArgs(NetworkRequestSnapshot snapshot)
        {
            Snapshot = snapshot;
        }
    }
}
