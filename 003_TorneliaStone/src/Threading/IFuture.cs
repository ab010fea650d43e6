/*
 * The contract Future<T> meets: a state ending in Success or Error, the outcome's value or
 * exception, and callbacks chosen by outcome.
 */
namespace Tornelia.Stone.Threading
{
	using System;

	public enum FutureState
	{
		Pending,
		Processing,
		Success,
		Error
	}

	public delegate void FutureCallback<T>(IFuture<T> future);

	public interface IFuture<T>
	{
		FutureState State { get; }

		T Value { get; }

		Exception Error { get; }

		IFuture<T> OnSuccess(FutureCallback<T> callback);

		IFuture<T> OnError(FutureCallback<T> callback);

		IFuture<T> OnComplete(FutureCallback<T> callback);
	}
}
