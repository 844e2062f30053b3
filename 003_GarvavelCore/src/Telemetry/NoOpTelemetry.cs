using System.Collections.Generic;

namespace Garvavel.Core.Telemetry
{
    /// <summary>
    /// The inert <see cref="ITelemetry"/>. <see cref="TelemetryComposer"/> returns it when
    /// telemetry is disabled or no https endpoint is configured; otherwise it wraps the
    /// sink in <see cref="ConsentedTelemetry"/>.
    /// </summary>
    public sealed class NoOpTelemetry : ITelemetry
    {
        /// <summary>
        /// Private constructor so the shared Instance is the only value; it holds no state, so one
        /// is enough for every caller.
        /// </summary>
        private NoOpTelemetry() { }
        public static readonly NoOpTelemetry Instance = new NoOpTelemetry();
        /// <summary>
        /// Both members do nothing, so callers can track and flush without checking whether
        /// telemetry is on.
        /// </summary>
        public void Track(string eventName, IReadOnlyDictionary<string, object> properties = null) { }
        public void Flush() { }
    }
}
