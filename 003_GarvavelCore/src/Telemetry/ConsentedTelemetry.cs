using System;
using System.Collections.Generic;

namespace Garvavel.Core.Telemetry
{
    /// <summary>
    /// The telemetry sink boundary holds consent. A decorator that stands between the caller and the
    /// real sink, so consent is enforced where events actually cross the boundary rather than at every
    /// call site. The predicate is evaluated per event — a runtime toggle flips it without rebuilding
    /// the sink.
    /// </summary>
    public sealed class ConsentedTelemetry : ITelemetry, IDroppableTelemetry
    {
        private readonly ITelemetry _inner;
        private readonly Func<bool> _consent;

        public ConsentedTelemetry(ITelemetry inner, Func<bool> consent)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            _consent = consent ?? throw new ArgumentNullException(nameof(consent));
        }

        public void Track(string eventName, IReadOnlyDictionary<string, object> properties = null)
        {
            bool consented;
            // The predicate runs for every event, so it should be cheap; a throwing predicate
            // counts as no consent.
            try { consented = _consent(); }
            catch { consented = false; } // an unreadable setting means withhold

            if (!consented)
            {
                // Withholding also releases whatever the inner sink still holds queued, so nothing
                // collected before consent was revoked is delivered afterwards.
                DropQueued();
                return;
            }

            _inner.Track(eventName, properties);
        }

        public void DropQueued()
        {
            // Best effort: the inner sink drops its pending events if it can.
            try { (_inner as IDroppableTelemetry)?.DropQueued(); } catch { }
        }

        /// <summary>
        /// Flush is forwarded even without consent; without consent the queued events are dropped first.
        /// </summary>
        public void Flush()
        {
            bool consented;
            try { consented = _consent(); }
            catch { consented = false; } // an unreadable setting means withhold

            if (!consented)
                DropQueued();

            _inner.Flush();
        }
    }
}
