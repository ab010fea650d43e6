/*
 * Waits for an IStoneAsyncOperation in one of two ways. One blocks the calling thread and polls
 * IsDone every millisecond; the other is a coroutine that checks IsDone on each resume, then calls
 * the finished callback directly or through Future.Process.
 */
using System;
using System.Threading;
using Tornelia.Stone.Threading;
using Tornelia.Stone.Utils;

namespace Tornelia.Stone
{
	public static class StoneAsyncOperationExtensions
	{
		/// <summary>
		/// Blocks main thread until specified operation is not done.
		/// </summary>
		public static void BlockUntilCompleteSlow(this IStoneAsyncOperation asyncOperation)
		{
			// While this loop blocks, only another thread can set IsDone, so calling it on the
			// thread that must complete the operation never returns.
			while(true)
			{
				Thread.MemoryBarrier();
				if (asyncOperation.IsDone)
					break;

				Thread.Sleep(1);
			}
		}

		public static void WaitOnMainThread(this IStoneAsyncOperation asyncOperation, Action finished, bool executeOnThreadPool = false)
		{
			CoroutineRunner.Run(asyncOperation.WaitOnMainThreadCoroutine(finished, executeOnThreadPool));
		}

		static System.Collections.IEnumerator WaitOnMainThreadCoroutine(this IStoneAsyncOperation asyncOperation, Action finished, bool executeOnThreadPool)
		{
			while (true)
			{
				Thread.MemoryBarrier();
				if (asyncOperation.IsDone)
					break;

				yield return null;
			}

			if (executeOnThreadPool)
			{
				Future.Process(finished);
			} else
			{
				finished();
			}
		}
	}
}
