using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Telemetry
{
    /// <summary>
    /// Capability implemented by sinks whose still-queued events can be
    /// dropped for good. Consent revocation uses it so that nothing collected
    /// before the revocation is sent after it.
    /// </summary>
    public interface IDroppableTelemetry
    {
        /// <summary>
        /// Drops every queued event for good, without sending.
        /// </summary>
        void DropQueued();
    }
}
