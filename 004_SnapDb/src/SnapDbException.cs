using System;

namespace SnapDb
{
  /// <summary>
  /// Represents errors that occur during SnapDb database operations.
  /// </summary>
  public class SnapDbException : ApplicationException
  {
    public SnapDbException(string message) : base(message) { }
    public SnapDbException(string message, Exception innerException) : base(message, innerException) { }
    /// <summary>
    /// Reuses the inner exception's message, so a null innerException throws NullReferenceException
    /// before the base constructor runs.
    /// </summary>
    public SnapDbException(Exception innerException) : base(innerException.Message, innerException) { }
  }
}
