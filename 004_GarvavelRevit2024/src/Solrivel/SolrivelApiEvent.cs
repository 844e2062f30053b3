using System;
using Autodesk.Revit.UI;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// The ExternalEvent-driven API hook.
    /// <para>
    /// Queued SOLRIVEL requests are drained inside Revit's API context through an
    /// <see cref="IExternalEventHandler"/>. The event itself is created once on
    /// the UI thread; only <see cref="Raise"/> is called from elsewhere. A raise
    /// with nothing queued is a safe no-op.
    /// </para>
    /// </summary>
    internal sealed class SolrivelApiEvent : IExternalEventHandler, ISolrivelApiThread
    {
        readonly SolrivelApiQueue _queue;
        ExternalEvent _event;

        public SolrivelApiEvent(SolrivelApiQueue queue) { _queue = queue; }

        public UIApplication Current { get; private set; }

        /// <summary>Create the event. Call once on the UI thread.</summary>
        public void Create()
        {
            _event = ExternalEvent.Create(this);
        }

        /// <summary>Queue one request; safe to call repeatedly.</summary>
        public bool Raise()
        {
            var ev = _event;
            if (ev == null) return false;
            try
            {
                // Pending counts as success because a request already queued will drain everything
                // added since.
                var r = ev.Raise();
                return r == ExternalEventRequest.Accepted || r == ExternalEventRequest.Pending;
            }
            catch (Exception) { return false; }
        }

        // The API hook: drains the queue with the current application available.
        public void Execute(UIApplication app)
        {
            // Exposed only for the duration of the drain; outside Execute it is null, so callers
            // must not use it off the API context.
            Current = app;
            try { _queue.Drain(); }
            // Nothing may propagate back into Revit's ExternalEvent dispatcher.
            // Generic cause, no exception message, stack or path.
            catch (Exception ex) { SolrivelHostLog.Write("start_failed", ex.GetType().Name); }
            finally { Current = null; }
        }

        public string GetName() => "Garvavel SOLRIVEL panel";

        public void Dispose()
        {
            try { _event?.Dispose(); } catch (Exception) { }
            _event = null;
        }
    }
}
