/*
 * A yield instruction whose completion comes from a shared StoneAsyncOperationToken: Unity keeps a
 * yielding coroutine suspended while keepWaiting is true, until a holder of the token calls
 * SetAsDone.
 */
using UnityEngine;

namespace Tornelia.Stone
{
    public class StoneAsyncOperation : CustomYieldInstruction, IStoneAsyncOperation
    {
        readonly StoneAsyncOperationToken _token;
        public bool IsDone => _token.IsDone;
        public float Progress { get; }
        public override bool keepWaiting => !IsDone;

        public StoneAsyncOperation(StoneAsyncOperationToken token)
        {
            _token = token;
        }

        public object GetYielder()
        {
            return this;
        }
    }
}
