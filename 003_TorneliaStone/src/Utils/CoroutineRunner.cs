/*
 * Static hook that hands each coroutine to whatever handler is assigned to OnRunCoroutine. With no
 * handler, the coroutine is logged as an error and never run.
 */
using System;
using System.Collections;
using Tornelia.Stone.Logging;
using Tornelia.Stone.Threading;

namespace Tornelia.Stone.Utils
{
    public static class CoroutineRunner
    {
        public static Action<IEnumerator> OnRunCoroutine;

        public static void Run(IEnumerator enumerator)
        {
            if (OnRunCoroutine == null)
            {
                Log.Error("no coroutine runner");
                return;
            }

            OnRunCoroutine?.Invoke(enumerator);
        }
    }
}
