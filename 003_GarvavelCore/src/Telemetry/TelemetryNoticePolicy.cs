namespace Garvavel.Core.Telemetry
{
    /// <summary>
    /// Pure disclosure decision: no notice once it has been shown; otherwise
    /// the "on" notice when telemetry is enabled and the "off" notice when
    /// it is disabled.
    /// </summary>
    public static class TelemetryNoticePolicy
    {
        public static TelemetryNoticeKind Kind(bool noticeShown, bool enabled)
        {
            // Once the notice has been shown it is never shown again, whatever the consent state.
            if (noticeShown) return TelemetryNoticeKind.None;
            return enabled ? TelemetryNoticeKind.On : TelemetryNoticeKind.Off;
        }

        /// <summary>
        /// The privacy send-gate predicate: consent ON **and** the notice
        /// already shown.
        /// </summary>
        public static bool MaySend(bool enabled, bool noticeShown)
        {
            // Consent alone is not enough; nothing may be sent until the notice has been shown.
            return enabled && noticeShown;
        }
    }
}
