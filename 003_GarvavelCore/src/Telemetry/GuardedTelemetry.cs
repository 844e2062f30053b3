using System;
using System.Collections.Generic;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Telemetry
{
    /// <summary>
    /// Single validation point for telemetry *writes*. Every envelope-building sink derives from
    /// this and overrides <see cref="WriteSanitized"/>; the guard runs here so a rejected event is
    /// dropped before it is serialised or queued. Rejections are reported once per session and
    /// never raised into the add-in.
    /// </summary>
    public abstract class GuardedTelemetry : ITelemetry
    {
        // Set once the first guard rejection has been reported.
        private static int _guardRejectedReported;
        public void Track(string eventName, IReadOnlyDictionary<string, object> properties = null)
        {
            // The origin is added before validation so the guard also checks the added origin
            // value.
            properties = WithOrigin(eventName, properties);
            if (!TelemetryGuard.TryValidate(eventName, properties,
                    out IReadOnlyDictionary<string, object> clean, out string rejection))
            {
                ReportRejectionOnce(rejection);
                return;
            }

            try
            {
                WriteSanitized(eventName, clean);
            }
            catch
            {
                // Telemetry MUST NEVER throw into the add-in.
            }
        }

        /// <summary>Guard rejection (e.g. forbidden_token_value): PII defence fired — once per session as a breadcrumb.</summary>
        private static void ReportRejectionOnce(string rejection)
        {
            try
            {
                // Exchange makes the report fire once per process across threads and across all
                // sink instances, since the flag is static.
                if (System.Threading.Interlocked.Exchange(ref _guardRejectedReported, 1) == 1) return;
                string code = "rejected";
                if (!string.IsNullOrEmpty(rejection))
                {
                    int colon = rejection.IndexOf(':');
                    // Keeps only the part before the first colon, capped at 24 chars, so the
                    // breadcrumb carries a code and not the rejected value:
                    // "forbidden_token_value:x" becomes "forbidden_token_value".
                    code = colon > 0 ? rejection.Substring(0, colon) : rejection;
                    if (code.Length > 24) code = code.Substring(0, 24);
                }
                Diag.Error("telemetry", code, DiagReason.guard_rejected, null, null);
            }
            catch
            {
                // Telemetry diagnostics MUST NEVER throw into the add-in.
            }
        }

        /// <summary>
        /// Stamps each command_invoked event with the button that ran it (see CommandOrigin), unless
        /// the event already carries an origin. Every envelope-building sink passes through here.
        /// </summary>
        private static IReadOnlyDictionary<string, object> WithOrigin(
            string eventName, IReadOnlyDictionary<string, object> properties)
        {
            try
            {
                if (eventName != "command_invoked") return properties;
                string origin = CommandOrigin.Current;
                // An origin already supplied by the caller is never overwritten, and a null origin
                // leaves the event as is.
                if (origin == null || (properties != null && properties.ContainsKey("origin")))
                    return properties;

                // Copies instead of mutating, since the caller's dictionary is read-only.
                var copy = new Dictionary<string, object>(StringComparer.Ordinal);
                if (properties != null)
                    foreach (var kv in properties) copy[kv.Key] = kv.Value;
                copy["origin"] = origin;
                return copy;
            }
            catch
            {
                return properties;
            }
        }

        /// <summary>
        /// Asks the sink to deliver what it holds. The base sink holds nothing, so this does nothing.
        /// </summary>
        public virtual void Flush() { }

        protected GuardedTelemetry() { }

        protected abstract void WriteSanitized(string eventName,
            IReadOnlyDictionary<string, object> sanitizedProperties);
    }
}
