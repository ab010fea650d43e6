/*
 * An operation that is done once the given number of seconds has passed since it was made. It is
 * its own yield instruction, so a coroutine can wait on it too.
 */
using UnityEngine;

namespace Tornelia.Stone.Utils.AsyncOperations
{
    public class StoneAsyncOperationWait : CustomYieldInstruction, IStoneAsyncOperation
    {
        readonly double _start = Time.SecondsSinceStartup;
        readonly float _seconds;

        public bool IsDone => Time.SecondsSinceStartup - _start >= _seconds;
        public float Progress => _seconds <= 0 ? 1f : Mathf.Min(1f, (float)((Time.SecondsSinceStartup - _start) / _seconds));
        public override bool keepWaiting => !IsDone;

        public StoneAsyncOperationWait(float seconds)
        {
            _seconds = seconds;
        }

        public object GetYielder()
        {
            return this;
        }
    }
}
