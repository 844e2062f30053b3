using System;
using System.Collections.Generic;
using System.IO;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.State;
using Garvavel.Core.Telemetry;

namespace Garvavel.Revit2024.Telemetry
{
    /// <summary>App-wide telemetry entry point. Inert until an endpoint is configured; sending and the
    /// offline queue follow the consent predicate (telemetry enabled and the first-run notice shown).</summary>
    public static class TelemetryService
    {
        private static ITelemetry _impl = NoOpTelemetry.Instance;
        private static HttpJsonSink? _httpSink;
        public static ITelemetry Instance => _impl;

        // Deferred startup signals — consent is unknown at plugin-load time, so these events are
        // flushed once the first-run notice has resolved.
        private static bool? _deferredFirstSession;

        public static void Reload()
        {
            try
            {
                // The old sink is stopped before a new one is built, so two sinks never drain the
                // same queue.
                if (_httpSink != null) { _httpSink.Stop(); _httpSink = null; }
                TelemetryConfig.WriteTemplateIfMissing();
                var cfg = TelemetryConfig.Load();
                if (TelemetryComposer.HasEndpoint(cfg))
                {
                    // Consent is passed as a delegate, so it is read from disk each time and
                    // changes take effect without a reload.
                    _impl = TelemetryComposer.Compose(cfg, Consent, () => _httpSink = NewSink(cfg));
                    GarvavelLog.Write("telemetry.reload", "sink=http endpoint_set=true consent=settings+notice");
                }
                else
                {
                    _impl = NoOpTelemetry.Instance;
                    // Logs whether a URL was present even though the endpoint was not accepted.
                    GarvavelLog.Write("telemetry.reload", "sink=noop endpoint_set=" + (!string.IsNullOrEmpty(cfg.EndpointUrl)));
                }
            }
            catch (Exception e) { _impl = NoOpTelemetry.Instance; GarvavelLog.Exception("telemetry.reload", e); }
        }

        private static string QueuePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Garvavel", "telemetry-queue.jsonl");

        /// <summary>True only while telemetry is enabled and the first-run notice has been shown.</summary>
        public static bool ConsentOn() => Consent();

        private static bool Consent()
        {
            var cfg = GarvavelConfig.Load();
            return TelemetryNoticePolicy.MaySend(cfg.TelemetryEnabled, cfg.TelemetryNoticeShown);
        }

        private static HttpJsonSink NewSink(TelemetryConfig cfg)
        {
            var sink = new HttpJsonSink(cfg, "0.6.1", "2024");
            // The offline queue file is enabled only with consent; without it the queue is
            // disabled.
            if (Consent()) sink.EnableOfflineQueue(QueuePath); else sink.DisableOfflineQueue(QueuePath);
            // Send failures are reported as events through the same pipeline; the Track call below
            // drops null values.
            sink.OnSendFailure = (code, status) => Track("net_failure",
                "session_id", DiagSession.Id,
                "target", "telemetry",
                "reason_code", NetReason(code, status),    // reason_code vocabulary
                "http_status", status);
            return sink;
        }

        /// <summary>Drops the queued offline events when consent is declined. A no-op for the inert sink.</summary>
        public static void DropQueued()
        {
            try { (_impl as IDroppableTelemetry)?.DropQueued(); } catch { }
        }

        /// <summary>Defers install / session_start / env_snapshot until the first-run notice resolves.</summary>
        public static void DeferStartup(bool firstSession) { _deferredFirstSession = firstSession; }

        /// <summary>Called by the notifier after it resolves (shown, not needed, or failed): sends install
        /// on the first session, then session_start, then the environment snapshot.</summary>
        public static void FlushDeferredStartup()
        {
            var first = _deferredFirstSession;
            _deferredFirstSession = null;
            if (first == null) return;
            // install is sent only on the first session; after that come session_start and then
            // the snapshot.
            if (first.Value) Track("install");
            Track("session_start", "is_first_session", first.Value);
            DiagnosticsHost.SendSnapshot();
        }

        /// <summary>Maps the net_failure kind + status to the closed reason_code set.</summary>
        internal static string NetReason(string kind, int status) => kind switch
        {
            "http" => status < 500 ? "http_4xx" : "http_5xx",
            "dns" => "transport_dns",
            "timeout" => "transport_timeout",
            "tls" => "transport_tls",
            _ => "transport_other",
        };

        public static void Shutdown()
        {
            try
            {
                // Flushes before the sink stops; without consent the offline queue is disabled
                // first so nothing is kept for later.
                _impl.Flush();
                if (_httpSink != null)
                {
                    if (!Consent()) _httpSink.DisableOfflineQueue(QueuePath);
                    _httpSink.Stop();
                    _httpSink = null;
                }
                // After shutdown every Track goes to the no-op sink.
                _impl = NoOpTelemetry.Instance;
            }
            catch { }
        }

        public static void Track(string eventName, params object?[] keyValuePairs)
        {
            if (keyValuePairs == null || keyValuePairs.Length == 0) { Instance.Track(eventName, null); return; }
            var p = new Dictionary<string, object?>(keyValuePairs.Length / 2);
            // Expects name/value pairs: a trailing odd item, a key that is not a string, or a null
            // value is skipped.
            for (int i = 0; i + 1 < keyValuePairs.Length; i += 2)
                if (keyValuePairs[i] is string k && keyValuePairs[i + 1] != null) p[k] = keyValuePairs[i + 1];
            Instance.Track(eventName, p);
        }
    }
}
