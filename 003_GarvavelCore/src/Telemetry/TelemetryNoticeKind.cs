using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Telemetry
{
    public enum TelemetryNoticeKind
    {
        /// <summary>No consent decision exists: bare command only.</summary>
        None,

        /// <summary>Consent on: the next send lists what goes and how to turn it off.</summary>
        On,

        /// <summary>Collection off: forgone opportunity, not an error.</summary>
        Off,
    }
}
