/*
 * Adapts a Unity AsyncOperation to IStoneAsyncOperation. GetYielder returns the Unity operation
 * itself, so a coroutine can yield it and the engine resumes the coroutine when it completes.
 */
using UnityEngine;

namespace Tornelia.Stone
{
    public class AsyncOperationUnity : IStoneAsyncOperation
    {
        readonly AsyncOperation _asyncOperation;

        public bool IsDone => _asyncOperation.isDone;
        public float Progress => _asyncOperation.progress;

        public AsyncOperationUnity(AsyncOperation asyncOperation)
        {
            _asyncOperation = asyncOperation;
        }

        public object GetYielder()
        {
            return _asyncOperation;
        }
    }
}
