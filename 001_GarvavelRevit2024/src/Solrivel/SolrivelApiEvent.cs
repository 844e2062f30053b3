/*
 * Bridges Revit's external-event mechanism to a work queue. Create registers this handler, Raise
 * asks Revit to call it, and Execute drains the queue while exposing Revit's UIApplication through
 * Current only for the length of that call. Raise returns false until Create has run.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Garvavel.Revit2024.Solrivel;

// The only way to reach the Revit API from the pane: the pane reuses the
// application Revit hands to its external event.
internal interface ISolrivelApiThread
{
    UIApplication? Current { get; }
}

internal sealed class SolrivelApiEvent : IExternalEventHandler, ISolrivelApiThread
{
    private readonly SolrivelApiQueue _queue;
    private ExternalEvent? _event;

    public SolrivelApiEvent(SolrivelApiQueue queue)
    {
        _queue = queue;
    }

    public UIApplication? Current { get; private set; }

    public void Create()
    {
        _event = ExternalEvent.Create(this);
    }

    public bool Raise()
    {
        ExternalEvent? raiser = _event;
        if (raiser is null) return false;
        try
        {
            ExternalEventRequest request = raiser.Raise();
            // Pending also counts as success, because a request already waiting will still run
            // Execute.
            return request == ExternalEventRequest.Accepted || request == ExternalEventRequest.Pending;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Execute(UIApplication app)
    {
        // Current is non-null only while Drain runs; the finally block clears it even when Drain
        // throws.
        Current = app;
        try
        {
            try
            {
                _queue.Drain();
            }
            catch (Exception error)
            {
                SolrivelHostLog.Write("start_failed", error.GetType().Name);
            }
        }
        finally
        {
            Current = null;
        }
    }

    public string GetName() => "Garvavel SOLRIVEL panel";

    public void Dispose()
    {
        try
        {
            _event?.Dispose();
        }
        catch (Exception)
        {
            // already closing with Revit
        }
        // Cleared so that any later Raise returns false instead of touching a disposed event.
        _event = null;
    }
}
