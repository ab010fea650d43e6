/*
 * Injectable runner that forwards each coroutine to the static CoroutineRunner hook.
 */
using System.Collections;
using Zenject;

namespace Tornelia.Stone.Utils
{
    public class CouroutineRunnerDefault : ICouroutineRunner
    {
        [Inject]
        public CouroutineRunnerDefault()
        {
        }

        public void Run(IEnumerator coroutine)
        {
            CoroutineRunner.Run(coroutine);
        }
    }
}
