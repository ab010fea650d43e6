/*
 * Stand-in for the Unity engine's asynchronous operations and yield instructions. An
 * AsyncOperation here follows a .NET task: it is done once the task has finished.
 */
using System.Collections;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class AsyncOperation
    {
        private readonly Task _task;

        internal AsyncOperation(Task task)
        {
            _task = task;
        }

        public bool isDone
        {
            get { return _task.IsCompleted; }
        }

        public float progress
        {
            get { return isDone ? 1f : 0f; }
        }
    }

    /// <summary>
    /// A coroutine that yields it stays suspended while keepWaiting is true.
    /// </summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public void Reset()
        {
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }
}
