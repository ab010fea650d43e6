/*
 * Read-only progress view of an operation: IsDone, a float Progress, and an object the caller can
 * yield.
 */
namespace Tornelia.Stone
{
	public interface IStoneAsyncOperation
	{
		bool IsDone { get; }

		float Progress { get; }

		object GetYielder();
	}
}
