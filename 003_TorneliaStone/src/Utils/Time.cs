/*
 * Monotonic seconds since the process started, readable from any thread.
 */
using System.Diagnostics;

namespace Tornelia.Stone.Utils
{
    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static double SecondsSinceStartup
        {
            get { return Clock.Elapsed.TotalSeconds; }
        }
    }
}
