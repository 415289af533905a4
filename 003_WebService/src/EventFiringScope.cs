using System;
using Microsoft.SharePoint;

/// <summary>
/// A scope that turns SharePoint event firing off on this thread until it is disposed.
/// </summary>
internal class EventFiringScope : SPItemEventReceiver, IDisposable
{
    private bool _wasEnabled;

    public static IDisposable Disable()
    {
        EventFiringScope scope = new EventFiringScope();
        scope._wasEnabled = scope.EventFiringEnabled;
        scope.EventFiringEnabled = false;
        return scope;
    }

    public void Dispose()
    {
        EventFiringEnabled = _wasEnabled;
    }
}
