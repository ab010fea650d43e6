/*
 * Test double for the coroutine runner that queues coroutines instead of starting them, so a test
 * advances them by hand. Step moves only the oldest queued coroutine forward by one MoveNext and
 * removes it once it finishes. Yielded values, including nested enumerators, are ignored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Tornelia.Stone.Utils
{
    public class CoroutineRunnerMock : ICouroutineRunner
    {
        private readonly List<IEnumerator> _coroutines = new List<IEnumerator>();

        public void Run(IEnumerator coroutine)
        {
            if (coroutine == null)
            {
                throw new ArgumentNullException("coroutine");
            }

            _coroutines.Add(coroutine);
        }

        public void FinishAll()
        {
            // The outer loop is needed because Step returns false when one coroutine ends, even
            // while others remain queued. A coroutine that never ends keeps this loop going
            // forever.
            do
            {
                while (Step())
                {
                }
            } while (this._coroutines.Count > 0);
        }

        public bool Step()
        {
            if (_coroutines.Count == 0)
            {
                return false;
            }

            var result = _coroutines.First().MoveNext();
            if (!result)
            {
                _coroutines.RemoveAt(0);
            }

            return result;
        }
    }
}
