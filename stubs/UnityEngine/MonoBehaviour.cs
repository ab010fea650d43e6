/*
 * Stand-in for the coroutine part of the Unity player loop. StartCoroutine queues a coroutine
 * from any thread; the host calls RunFrame once per frame on its main thread, and each coroutine is
 * resumed as the engine does for what it yields: null waits one frame, a nested IEnumerator
 * (CustomYieldInstruction included) runs to its end first, an AsyncOperation waits until it is
 * done, WaitForSeconds waits that long. Anything else waits one frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        private sealed class Routine
        {
            public readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
            public Func<bool> Wait;
        }

        private readonly List<Routine> _routines = new List<Routine>();
        private readonly List<Routine> _started = new List<Routine>();
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        public void StartCoroutine(IEnumerator routine)
        {
            var started = new Routine();
            started.Stack.Push(routine);
            lock (_started)
            {
                _started.Add(started);
            }
        }

        public void RunFrame()
        {
            lock (_started)
            {
                _routines.AddRange(_started);
                _started.Clear();
            }
            _routines.RemoveAll(routine => !Resume(routine));
        }

        /// <summary>
        /// Returns false once the coroutine has ended.
        /// </summary>
        private bool Resume(Routine routine)
        {
            while (true)
            {
                if (routine.Wait != null)
                {
                    if (!routine.Wait())
                    {
                        return true;
                    }
                    routine.Wait = null;
                }

                IEnumerator top = routine.Stack.Peek();
                if (!top.MoveNext())
                {
                    routine.Stack.Pop();
                    if (routine.Stack.Count == 0)
                    {
                        return false;
                    }
                    continue;
                }

                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    routine.Stack.Push(nested);
                    continue;
                }
                if (yielded is AsyncOperation operation)
                {
                    routine.Wait = () => operation.isDone;
                }
                else if (yielded is WaitForSeconds seconds)
                {
                    double end = _clock.Elapsed.TotalSeconds + seconds.Seconds;
                    routine.Wait = () => _clock.Elapsed.TotalSeconds >= end;
                }
                return true;
            }
        }
    }
}
