/*
 * Test timestamp source that always returns zero.
 */
namespace Tornelia.Stone.Utils
{
    public class TimestampGeneratorMock : ITimestampGenerator
    {
        public double GetTimestamp()
        {
            return 0;
        }
    }
}
