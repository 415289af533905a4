using System;

/// <summary>
/// The text returned in place of XML when an export fails.
/// </summary>
internal static class ErrorFormatter
{
    public static string Format(Exception ex)
    {
        return ex.ToString();
    }
}
