/*
 * Hands out one lock object per name and creates it on the first request, so every caller that
 * locks on the same name locks the same object.
 */
using Tornelia.Stone.Threading;

namespace Tornelia.Stone.Utils
{
    public sealed class NamedLocksContainer
    {
        private readonly ConcurrentSortedDictionary<string, object> _locks =
            new ConcurrentSortedDictionary<string, object>();

        private object CreateLock()
        {
            return new object();
        }

        public object GetLock(string name)
        {
            return _locks.GetOrCreate(name, CreateLock);
        }
    }
}
