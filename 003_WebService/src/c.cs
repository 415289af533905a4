using System;
using Microsoft.SharePoint;

/// <summary>
/// A scope that turns SharePoint event firing off on this thread until it is disposed.
/// </summary>
internal class c : SPItemEventReceiver, IDisposable
{
    private bool _wasEnabled;

    public static IDisposable a()
    {
        c scope = new c();
        scope._wasEnabled = scope.EventFiringEnabled;
        scope.EventFiringEnabled = false;
        return scope;
    }

    public void Dispose()
    {
        EventFiringEnabled = _wasEnabled;
    }
}
