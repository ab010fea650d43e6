/*
 * Computes how much of a millisecond wait budget is left, counted from a start tick taken with
 * GetTime, and wraps a volatile bool in a struct. Callers take GetTime once, then call
 * UpdateTimeOut with that start value each time they resume waiting.
 */
#region Using Directives

using System.Threading;

#endregion

namespace System.Collections.Concurrent
{
    // Wraps volatile as a struct, just to avoid the verbosity of "volatile" everywhere
    internal struct VolatileBool
    {
        // will only be read/written to atomically - never read-modify-write operations
        public volatile bool m_value;

        public VolatileBool(bool value)
        {
            m_value = value;
        }
    }

    internal static class TimeoutHelper
    {
        public static uint GetTime()
        {
            return (uint)Environment.TickCount;
        }

        /// <summary>
        /// Unsigned subtraction keeps the elapsed time correct across a TickCount wrap. With start
        /// 1000, now 1300 and an original timeout of 500, 300 ms have elapsed and 200 is returned;
        /// a budget already spent gives 0.
        /// </summary>
        public static int UpdateTimeOut(uint startTime, int originalWaitMillisecondsTimeout)
        {
            // The elapsed time is the current time minus the time at function start. This
            // is not TickCount64 so only valid to ~24.9 days, but the function execution
            // time should be a lot less than this!
            uint elapsedMilliseconds = TimeoutHelper.GetTime() - startTime;

            // Check for overflow as explained in the BCL's Monitor::Wait to catch cases where
            // TickCount wraps before we relaunch the timer
            if (elapsedMilliseconds > int.MaxValue)
                return 0;

            int waitTime = originalWaitMillisecondsTimeout - (int)elapsedMilliseconds;
            if (waitTime <= 0)
                return 0;

            return waitTime;
        }
    }
}
