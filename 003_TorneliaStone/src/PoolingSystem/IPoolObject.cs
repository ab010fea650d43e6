/*
 * Pool hooks for return, take and parent destruction, plus an instance id.
 */
namespace Tornelia.Stone.PoolingSystem
{
	public interface IPoolObject
	{
		void OnReturnedToPool();

		void OnTakenFromPool();

		void OnParentIsAboutToDestroy();

		int GetInstanceID();
	}
}
