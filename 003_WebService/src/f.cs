using System;

/// <summary>
/// Runs a SharePoint operation; a failure is retried at most 5 times, then the last one is rethrown.
/// </summary>
internal static class f
{
    public static void a(Action action)
    {
        a<object>(() => { action(); return null; });
    }

    public static T a<T>(Func<T> operation)
    {
        for (int attempts = 0; ; attempts++)
        {
            try
            {
                return operation();
            }
            catch (Exception) when (attempts < 5)
            {
            }
        }
    }
}
