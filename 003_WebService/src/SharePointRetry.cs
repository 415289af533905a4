using System;

/// <summary>
/// Runs a SharePoint operation; a failure is retried at most 5 times, then the last one is rethrown.
/// </summary>
internal static class SharePointRetry
{
    public static void Run(Action action)
    {
        Run<object>(() => { action(); return null; });
    }

    public static T Run<T>(Func<T> operation)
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
