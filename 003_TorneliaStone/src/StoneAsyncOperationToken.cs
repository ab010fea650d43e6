/*
 * One-way completion flag: SetAsDone sets IsDone and nothing here clears it.
 */
namespace Tornelia.Stone
{
    public class StoneAsyncOperationToken
    {
        public bool IsDone { get; private set; }

        public void SetAsDone()
        {
            IsDone = true;
        }
    }
}
