using System.Collections.Generic;

namespace Garvavel.Core.Telemetry
{
    /// <summary>
    /// The seam the telemetry code touches; tests substitute a recording fake.
    /// </summary>
    public interface ITelemetry
    {
        /// <summary>
        /// Queues one event (named properties) for the next upload. Must not
        /// block the caller.
        /// </summary>
        /// <param name="eventName">Closed-vocabulary event name.</param>
        /// <param name="properties">Named properties; null for none.</param>
        void Track(string eventName, IReadOnlyDictionary<string, object> properties = null);

        /// <summary>
        /// Best-effort non-blocking upload of queued events. Safe to call
        /// when there is nothing queued.
        /// </summary>
        void Flush();
    }
}
