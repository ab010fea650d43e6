/*
 * Single-method contract that takes an IEnumerator to run.
 */
namespace Tornelia.Stone.Utils
{
	using System.Collections;

	public interface ICouroutineRunner
	{
		void Run(IEnumerator coroutine);
	}
}
