/*
 * Runs jobs on the calling thread, keeping at most MaxParallelJobs in flight; each job is an
 * enumerator that yields one async operation at a time. DoWork starts a job from workMethod while
 * gotMoreWork is true and a slot is free. Otherwise it blocks in WaitForSingleJobToFinish, which
 * polls every job, advances each one whose current operation is done, and returns once one job has
 * no steps left. isAborted is checked between steps, and an abort leaves unfinished jobs in the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Tornelia.Stone
{
    public sealed class AsyncJobsManager
    {
        /// <summary>
        /// Pairs a job's enumerator with the result of its last MoveNext; AsyncOperation is only
        /// meaningful while LastResult is true.
        /// </summary>
        private class JobUnit
        {
            readonly IEnumerator<IStoneAsyncOperation> _enumerator;

            public IStoneAsyncOperation AsyncOperation => _enumerator.Current;
            public bool LastResult { get; private set; }

            public JobUnit(IEnumerator<IStoneAsyncOperation> enumerator)
            {
                _enumerator = enumerator;
            }

            public bool MoveNext()
            {
                LastResult = _enumerator.MoveNext();
                return LastResult;
            }
        }

        public int MaxParallelJobs { get; set; }

        readonly List<JobUnit> _currentJobs = new List<JobUnit>();
        readonly Func<bool> _gotMoreWork;
        readonly Func<IEnumerator<IStoneAsyncOperation>> _workMethod;
        readonly Func<bool> _isAborted;

        public AsyncJobsManager(int maxParallelJobs, Func<bool> gotMoreWork, Func<IEnumerator<IStoneAsyncOperation>> workMethod, Func<bool> isAborted)
        {
            _gotMoreWork = gotMoreWork;
            _workMethod = workMethod;
            _isAborted = isAborted;
            MaxParallelJobs = maxParallelJobs;
        }

        public void DoWork()
        {
            while(true)
            {
                if (ShouldAbort())
                {
                    return;
                }

                if (GotMoreWork())
                {
                    // With MaxParallelJobs at zero or below no job is ever started, so the loop
                    // only ends once gotMoreWork turns false or isAborted turns true.
                    if (GetCurrentJobsCount() < MaxParallelJobs)
                    {
                        StartNextJob();
                    }
                    else
                    {
                        WaitForSingleJobToFinish();
                        if (ShouldAbort())
                        {
                            return;
                        }
                    }
                }
                else
                {
                    if (AreAnyJobsWaiting())
                    {
                        WaitForSingleJobToFinish();
                        if (ShouldAbort())
                        {
                            return;
                        }
                    }
                    else
                    {
                        return;
                    }
                }
            }
        }

        private bool ShouldAbort()
        {
            return _isAborted();
        }

        private bool GotMoreWork()
        {
            return _gotMoreWork();
        }

        private void StartNextJob()
        {
            // The first MoveNext runs the job up to its first operation; a job that yields nothing
            // gets LastResult false and is removed by the next wait.
            var AsyncJobsManager = new JobUnit(_workMethod());
            AsyncJobsManager.MoveNext();
            _currentJobs.Add(AsyncJobsManager);
        }

        private bool AreAnyJobsWaiting()
        {
            return _currentJobs.Count > 0;
        }

        private int GetCurrentJobsCount()
        {
            return _currentJobs.Count;
        }

        private void WaitForSingleJobToFinish()
        {
            while (true)
            {
                if (_currentJobs.Count == 0)
                {
                    return;
                }

                if (ShouldAbort())
                {
                    return;
                }

                for (int i = 0; i < _currentJobs.Count; i++)
                {
                    var unit = _currentJobs[i];

                    // A job can pass through several operations that are already done within one
                    // pass. LastResult is tested first so Current is never read past the end.
                    while (unit.LastResult && unit.AsyncOperation.IsDone)
                    {
                        if (ShouldAbort())
                        {
                            return;
                        }

                        unit.MoveNext();
                    }

                    if (!unit.LastResult)
                    {
                        // Removing and returning at once keeps the index loop valid and frees
                        // exactly one slot per call.
                        _currentJobs.Remove(unit);
                        return;
                    }
                }

                // Sleeping 1 ms between passes avoids a busy spin, and the barrier makes the next
                // pass re-read IsDone values set elsewhere.
                Thread.Sleep(1);
                Thread.MemoryBarrier();
            }
        }
    }
}
