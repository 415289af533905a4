namespace SnapDb
{
    public class SnapDbDeadlockException : SnapDbException
    {
        /// <summary>
        /// Thrown when acquiring the write lock would deadlock.
        /// </summary>
        public SnapDbDeadlockException() : base("The current transaction was deadlocked attempting to obtain a write lock.")
        {
        }
    }
}
