using System;

namespace Garvavel.Core.Telemetry
{
    /// <summary>
    /// The gated entry point: telemetry stays dormant unless it is enabled and an https
    /// endpoint is configured. The caller injects the consent check and the sink as
    /// delegates; the sink is wrapped in <see cref="ConsentedTelemetry"/>.
    /// </summary>
    public static class TelemetryComposer
    {
        public static ITelemetry Compose(TelemetryConfig cfg, Func<bool> consent, Func<ITelemetry> sink)
        {
            // Any missing piece returns the shared inert instance without ever calling the sink
            // factory, so nothing is built while disabled.
            if (cfg == null || !cfg.Enabled || string.IsNullOrEmpty(cfg.EndpointUrl) ||
                !cfg.EndpointUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return NoOpTelemetry.Instance;
            // The sink factory runs only on this enabled path; consent is passed as a delegate so
            // it is checked later rather than fixed now.
            return new ConsentedTelemetry(sink(), consent);
        }

        /// <summary>True when an https endpoint URL is configured.</summary>
        public static bool HasEndpoint(TelemetryConfig cfg)
        {
            return cfg != null && !string.IsNullOrEmpty(cfg.EndpointUrl) &&
                   cfg.EndpointUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }
    }
}
