/*
 * Routes work to one designated main thread. A static front forwards every call to a swappable
 * implementation, which starts out synchronous and runs everything inline on the caller.
 * InitializeOnMainThread replaces it with a queue-based implementation bound to the calling
 * thread, whose queued work runs only when that thread calls TickOnMainThread. From another
 * thread, Invoke blocks on an event that the tick sets after the work and its onFinish have run,
 * while InvokeAsync only enqueues and returns.
 */
using System;
using System.Threading;

namespace Tornelia.Stone.Threading
{
	/// <summary> 
	/// Dispatcher - forward actions to another thread<para/>
	/// All actions will be forwarded to the TickOnMainThread method, so it is important that Tick be on the main thread!
	/// InitializeOnMainThread - during initialization set that current thread is a "main"
	/// InvokeAsync - non-waitable forwarding, just put action to queue 
	/// Invoke - waitable forwarding
	/// </summary>
	public static class Dispatcher
	{
		private static IDispatcherImpl _currentDispatcher = new DispatcherSynchronous();
		/// <summary> Returns true if executed from "main" thread, false otherwise </summary>
		public static bool IsMainThread
		{
			get { return _currentDispatcher.IsMainThread; }
		}
		
		/// <summary> Call during "main" thread initializion, you can call InvokeAsync and Invoke after this initialization </summary>
		public static void InitializeOnMainThread()
		{
			// Replaces any earlier implementation. Callbacks already queued stay in the shared
			// static queue of DispatcherAsynchronous and run on the next tick.
			_currentDispatcher = new DispatcherAsynchronous(Thread.CurrentThread);
		}

		/// <summary> Call during "main" thread initializion, you can call InvokeAsync and Invoke after this initialization </summary>
		public static void Initialize(IDispatcherImpl customDispatcher)
		{
			if(customDispatcher == null)
			{
				throw new ArgumentNullException("customDispatcher");
			}
			_currentDispatcher = customDispatcher;
		}

		/// <summary> Non-waitable, does not block the calling thread, onFinish callback will be called on main thread but only after TickOnMainThread </summary>
		public static void InvokeAsync(Func<object> action, Action<object> onFinish)
		{
			_currentDispatcher.InvokeAsync(action, onFinish);
		}

		/// <summary> No-Waitable, does not lock the current thread, after Tick in main thread will be called action  </summary>
		public static void InvokeAsync(Action action)
		{
			_currentDispatcher.InvokeAsync(action);
		}

		/// <summary> Waitable, lock current thread and wait until Tick in main thread will call action and after that the onFinish will be called too! </summary>
		public static void Invoke(Func<object> action, Action<object> onFinish)
		{
			_currentDispatcher.Invoke(action, onFinish);
		}

		/// <summary> Waitable, lock current thread and wait until Tick in main thread will call action </summary>
		public static void Invoke(Action action)
		{
			_currentDispatcher.Invoke(action);
		}
		
		/// <summary> It is needed call from main thread (thread that call InitializeOnMainThread) after all needed initialization 
		/// Tick will call all callbacks, that added via InvokeAsync or Invoke methods </summary>
		public static void TickOnMainThread()
		{
			_currentDispatcher.TickOnMainThread();
		}
	}

	public sealed class DispatcherAsynchronous : IDispatcherImpl
	{
		/// <summary>
		/// The queue and the main thread are static, so every instance shares them, and
		/// constructing another instance rebinds the main thread for all of them.
		/// </summary>
		private static readonly ConcurrentQueue<CallbackData> Callbacks = new ConcurrentQueue<CallbackData>();
		private static Thread _mainThread;
		public bool IsMainThread
		{
			get { return Thread.CurrentThread == _mainThread; }
		}

		public DispatcherAsynchronous(Thread mainThread)
		{
			_mainThread = mainThread;
		}

		public void InvokeAsync(Func<object> action, Action<object> onFinish)
		{
			// The work is enqueued even when called on the main thread, so it is deferred to the
			// next tick rather than run inline.
			Callbacks.Enqueue(new CallbackData(action, onFinish));
		}

		public void InvokeAsync(Action action)
		{
			Callbacks.Enqueue(new CallbackData(action));
		}

		public void Invoke(Func<object> action, Action<object> onFinish)
		{
			// A fresh event per call pairs this waiter with exactly one queued callback.
			using var reset = new AutoResetEvent(false);
			// On the main thread the work runs inline and no wait happens. Waiting there would
			// block forever, because the tick that sets the event would never run.
			if(InvokeAsyncAndReset(action, onFinish, reset))
			{
				reset.WaitOne();
			}
		}

		public void Invoke(Action action)
		{
			using var reset = new AutoResetEvent(false);
			if(InvokeAndReset(action, reset))
			{
				reset.WaitOne();
			}
		}

		public void TickOnMainThread()
		{
			// Callbacks enqueued while draining, including those added by callbacks themselves,
			// run in the same tick because the loop rechecks Count.
			while(Callbacks.Count > 0)
			{
				var data = Callbacks.Dequeue();
				data.Invoke();
			}
		}

		private bool InvokeAsyncAndReset(Func<object> action, Action<object> onFinish, AutoResetEvent reset)
		{
			if(IsMainThread)
			{
				var data = action?.Invoke();
				onFinish?.Invoke(data);
				return false;
			}

			Callbacks.Enqueue(new CallbackData(action, onFinish, reset));
			return true;
		}
		private bool InvokeAndReset(Action action, AutoResetEvent reset)
		{
			if(IsMainThread)
			{
				if(action != null)
				{
					action();
				}
				return false;
			}

			Callbacks.Enqueue(new CallbackData(action, reset));
			return true;
		}
		
		private struct CallbackData
		{
			private readonly Func<object> _function;
			private readonly Action<object> _onFinish;
			private readonly AutoResetEvent _reset;
			private readonly Action _action;
			
			public CallbackData(Func<object> function, Action<object> onFinish, AutoResetEvent reset = null)
			{
				_function = function;
				// A null onFinish becomes a no-op so Invoke can call it unconditionally.
				_onFinish = onFinish ?? (data => { });
				_reset = reset;
				_action = null;
			}
			
			public CallbackData(Action action, AutoResetEvent reset = null)
			{
				_function = null;
				_onFinish = null;
				_reset = reset;
				_action = action;
			}
			
			public void Invoke()
			{
				// A null _action marks the function form. Invoke(null) from another thread lands
				// here with no function and no onFinish, so data is null and only the event is
				// set, which releases the waiter.
				try
				{
					if(_action == null)
					{
						var data = _function?.Invoke();
						_onFinish?.Invoke(data);
						return;
					}

					_action();
				}
				finally
				{
					_reset?.Set();
				}
			}
		}
	}

	public sealed class DispatcherSynchronous : IDispatcherImpl
	{
		/// <summary>
		/// Every thread counts as main here, since all work runs on the caller.
		/// </summary>
		public bool IsMainThread { get; } = true;
		public void InvokeAsync(Func<object> action, Action<object> onFinish)
		{
			var data = action?.Invoke();
			onFinish?.Invoke(data);
		}

		public void InvokeAsync(Action action)
		{
			action();
		}

		public void Invoke(Func<object> action, Action<object> onFinish)
		{
			var data = action?.Invoke();
			onFinish?.Invoke(data);
		}

		public void Invoke(Action action)
		{
			action();
		}

		/// <summary>
		/// Nothing is ever queued, so there is nothing to drain.
		/// </summary>
		public void TickOnMainThread()
		{
		}
	}
}
