/*
 * Carries a basic snapshot to event handlers; Waiter is the active task waiter while the snapshot
 * is being built and null once it is done.
 */
using System;
using Tornelia.Stone.Threading;

namespace Tornelia.Stone.Network
{
    public class NetworkBasicSnapshotEventArgs : EventArgs
    {
        public NetworkBasicSnapshot Snapshot { get; }
        public BackgroundTaskWaiter Waiter { get; }

        public NetworkBasicSnapshotEventArgs(NetworkBasicSnapshot snapshot, BackgroundTaskWaiter waiter)
        {
            Snapshot = snapshot;
            Waiter = waiter;
        }
    }
}
