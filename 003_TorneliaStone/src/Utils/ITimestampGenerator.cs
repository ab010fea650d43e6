/*
 * Produces a timestamp as a double.
 */
namespace Tornelia.Stone.Utils
{
	public interface ITimestampGenerator
	{
		double GetTimestamp();
	}
}
