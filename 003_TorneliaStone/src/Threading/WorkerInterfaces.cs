/*
 * Contracts for handing actions to a background thread and to a main-thread dispatcher, some with
 * a callback for the result.
 */
namespace Tornelia.Stone.Threading
{
	using System;

	public interface IBackgroundWorker
	{
		void ExecuteOnBackgroundThread(Action action);
	}

	public interface IDispatcherImpl
	{
		bool IsMainThread { get; }

		void InvokeAsync(Func<object> action, Action<object> onFinish);

		void InvokeAsync(Action action);

		void Invoke(Func<object> action, Action<object> onFinish);

		void Invoke(Action action);

		void TickOnMainThread();
	}
}
