/*
 * Runs one function on a pool thread and keeps its outcome: State goes Pending, Processing, then
 * Success with Value or Error with the exception. Callbacks added before completion run on the
 * worker thread when it completes; one added later runs at once. With Future.ProduceSourceStack
 * on, the caller's stack is captured and set as Future.CurrentFutureSourceStack on the worker.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Tornelia.Stone.Logging;

namespace Tornelia.Stone.Threading
{
	public class Future<T> : IFuture<T>
	{
		private readonly object _sync = new object();
		private readonly List<KeyValuePair<FutureState?, FutureCallback<T>>> _callbacks = new List<KeyValuePair<FutureState?, FutureCallback<T>>>();

		public FutureState State { get; private set; }

		public T Value { get; private set; }

		public Exception Error { get; private set; }

		public IFuture<T> Process(Func<T> func)
		{
			string sourceStack = Future.ProduceSourceStack ? Environment.StackTrace : null;
			ThreadPool.QueueUserWorkItem(_ => Run(func, sourceStack));
			return this;
		}

		private void Run(Func<T> func, string sourceStack)
		{
			Future.CurrentFutureSourceStack = sourceStack;
			State = FutureState.Processing;
			T value = default(T);
			Exception error = null;
			try
			{
				value = func();
			}
			catch (Exception e)
			{
				error = e;
			}

			KeyValuePair<FutureState?, FutureCallback<T>>[] callbacks;
			lock (_sync)
			{
				Value = value;
				Error = error;
				State = error == null ? FutureState.Success : FutureState.Error;
				callbacks = _callbacks.ToArray();
				_callbacks.Clear();
			}
			foreach (var callback in callbacks)
			{
				Invoke(callback.Key, callback.Value);
			}
			Future.CurrentFutureSourceStack = null;
		}

		public IFuture<T> OnSuccess(FutureCallback<T> callback)
		{
			return AddCallback(FutureState.Success, callback);
		}

		public IFuture<T> OnError(FutureCallback<T> callback)
		{
			return AddCallback(FutureState.Error, callback);
		}

		public IFuture<T> OnComplete(FutureCallback<T> callback)
		{
			return AddCallback(null, callback);
		}

		private IFuture<T> AddCallback(FutureState? runsOn, FutureCallback<T> callback)
		{
			lock (_sync)
			{
				if (State != FutureState.Success && State != FutureState.Error)
				{
					_callbacks.Add(new KeyValuePair<FutureState?, FutureCallback<T>>(runsOn, callback));
					return this;
				}
			}
			Invoke(runsOn, callback);
			return this;
		}

		private void Invoke(FutureState? runsOn, FutureCallback<T> callback)
		{
			if (runsOn != null && runsOn != State)
			{
				return;
			}
			try
			{
				callback(this);
			}
			catch (Exception e)
			{
				Log.Error("Future callback failed", e);
			}
		}
	}
}
