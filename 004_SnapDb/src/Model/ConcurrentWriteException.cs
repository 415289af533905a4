namespace SnapDb.Model;

/// <summary>
/// A page or pointer needed by this view was replaced by writers since the view was taken.
/// </summary>
internal class ConcurrentWriteException : SnapDbException
{
    public ConcurrentWriteException(string message) : base(message)
    {
    }
}
