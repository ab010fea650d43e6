/*
 * Runs actions in the background through Future<T> and lets callers wait for them. The static
 * helper wraps a plain Action in a function that returns default(T), so Future can drive it and
 * report to an optional callback. WaitableBackgroundTask starts its work at once in the
 * constructor and signals a manual-reset event from the completion callback. WaitForComplete
 * blocks on that event, optionally bounded by a timeout counted from construction.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Tornelia.Stone.Threading
{
	/// <summary>
	/// Process action in background and return result in other thread
	/// </summary>
	public static class Future
	{
		/// <summary>
		/// Each thread gets its own copy of this field.
		/// </summary>
		[ThreadStatic]
		//static stack saved in all thread local storage!
		public static string CurrentFutureSourceStack;
		/// <summary> (Just for Diagnostics and Debug) Property for enabling/disables tracking source of Futures.
		/// <para/> Example: use diagnostics for tracking calls of the Future and saving inside CurrentFutureSourceStack field of thread static context. 
		/// <para/> You can use it for debugging or/and profiling.</summary>
		public static bool ProduceSourceStack { get; set; }

		public static void Process(Action action)
		{
			// With no callback, the type argument has no visible effect.
			Process<int>(action, null);
		}

		public static void Process<T>(Action action, FutureCallback<T> callback)
		{
			Future<T> f = new Future<T>();
			if(callback != null)
			{
				f.OnComplete(callback);
			}

			f.Process(() =>
			{
				if(action != null) 
					action();
				return default(T);
			});
		}
	}

	/// <summary> Simple Waitable task, support TimeOut feature </summary>
	public sealed class WaitableBackgroundTask
	{
		private readonly ManualResetEvent _finishedEvent;
		private readonly Stopwatch _stopwatch;
		private readonly int _timeout;
		private readonly Action _onTimeout;
			
		public Future<object> FutureResult
		{
			get;
		}

		public WaitableBackgroundTask(BackgroundTaskWaiter waiter, Action backgroundAction, int timeout, Action onTimeout = null)
		{
			_finishedEvent = new ManualResetEvent(false);

			FutureResult = new Future<object>();
			// A ManualResetEvent stays signalled once set, so later WaitForComplete calls return
			// at once.
			FutureResult.OnComplete(x =>
			{
				_finishedEvent.Set();
			});

			FutureResult.Process(() =>
			{
				backgroundAction();
				return null;
			});

			_onTimeout = onTimeout;
			_timeout = timeout;
			if(_timeout > -1)
			{
				// The clock starts after the work has been handed off, so time that passes before
				// WaitForComplete is called counts against the timeout.
				_stopwatch = Stopwatch.StartNew();
			}
			
			waiter.AddTask(this);
		}
		
		/// <summary> Waits for Complete, support TimeOut </summary>
		public void WaitForComplete()
		{
			int remainingTime = GetRemainingTime();
			if(remainingTime > -1)
			{
				if(!_finishedEvent.WaitOne(remainingTime))
				{
					_onTimeout?.Invoke();
				}
			}
			else
			{
				_finishedEvent.WaitOne();
			}
		}

		private int GetRemainingTime()
		{
			// A negative timeout leaves no stopwatch, and the returned -1 tells WaitForComplete to
			// wait without limit.
			if(_stopwatch == null)
			{
				return -1;
			}

			// Example: a timeout of 500 with 320 ms elapsed gives 180. After 700 ms the result
			// clamps to 0, so WaitOne(0) only checks, and onTimeout runs if the work is
			// unfinished.
			return (int)Math.Max(0, _timeout - _stopwatch.ElapsedMilliseconds);
		}
	}
}
