/*
 * Holds the process-wide telemetry implementation and swaps it between a no-op and an HTTP-backed
 * composition built from the loaded config. Reload stops any previous HTTP sink before composing a
 * new one, and any failure falls back to the no-op. Consent is re-read from settings on every
 * check, so it decides whether the sink keeps an offline queue both when the sink is created and
 * at shutdown. Track turns alternating key/value arguments into a dictionary and forwards it to
 * the current implementation. Startup events can be held back and then sent once by
 * FlushDeferredStartup.
 */
using System;
using System.IO;
using Garvavel.Core.Telemetry;
using Garvavel.Core.State;

namespace Garvavel.Revit2024.Telemetry
{
    public static class TelemetryService
    {
        private static ITelemetry _impl = NoOpTelemetry.Instance;
        private static HttpJsonSink _httpSink;

        public static ITelemetry Instance => _impl;

        public static void Reload()
        {
            try
            {
                if (_httpSink != null)
                {
                    _httpSink.Stop();
                    _httpSink = null;
                }
                TelemetryConfig.WriteTemplateIfMissing();
                var cfg = TelemetryConfig.Load();
                if (TelemetryComposer.HasEndpoint(cfg))
                {
                    // The factory lambda sets _httpSink as a side effect, so the field is set only
                    // if Compose invokes it. Shutdown and the next Reload rely on that field to
                    // stop the sink.
                    _impl = TelemetryComposer.Compose(cfg, Consent, () => _httpSink = NewSink(cfg));
                    GarvavelLog.Write("telemetry.reload", "sink=http endpoint_set=true consent=settings+notice");
                }
                else
                {
                    _impl = NoOpTelemetry.Instance;
                    // endpoint_set reports whether a URL string is present, which can be true even
                    // when HasEndpoint rejected the config.
                    GarvavelLog.Write("telemetry.reload",
                        $"sink=noop endpoint_set={!string.IsNullOrEmpty(cfg.EndpointUrl)}");
                }
            }
            catch (Exception ex)
            {
                _impl = NoOpTelemetry.Instance;
                GarvavelLog.Exception("telemetry.reload", ex);
            }
        }

        private static string QueuePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Garvavel", "telemetry-queue.jsonl");

        public static bool ConsentOn() => Consent();

        private static bool Consent()
        {
            var s = GarvavelConfig.Load();
            return TelemetryNoticePolicy.MaySend(s.TelemetryEnabled, s.TelemetryNoticeShown);
        }

        private static HttpJsonSink NewSink(TelemetryConfig cfg)
        {
            var sink = new HttpJsonSink(cfg, "0.6.1", "2024");
            // Consent at creation time decides whether events are kept in the queue file under
            // LocalApplicationData or the queue at that path is disabled.
            if (Consent())
                sink.EnableOfflineQueue(QueuePath);
            else
                sink.DisableOfflineQueue(QueuePath);
            // Send failures are reported back through Track, so they go to whichever
            // implementation is current.
            sink.OnSendFailure = (code, status) => Track("net_failure",
                "session_id", Garvavel.Core.Diagnostics.DiagSession.Id,
                "target", "telemetry",
                "reason_code", NetReason(code, status),
                "http_status", status);
            return sink;
        }

        public static void DropQueued()
        {
            try { (_impl as IDroppableTelemetry)?.DropQueued(); } catch { }
        }

        private static bool? _deferredFirstSession;

        public static void DeferStartup(bool firstSession) => _deferredFirstSession = firstSession;

        public static void FlushDeferredStartup()
        {
            var first = _deferredFirstSession;
            // Clearing the field before tracking makes a second call return early, so install and
            // session_start go out at most once per DeferStartup.
            _deferredFirstSession = null;
            if (!first.HasValue)
                return;
            if (first.Value) Track("install");
            Track("session_start", "is_first_session", first.Value);
            DiagnosticsHost.SendSnapshot();
        }

        internal static string NetReason(string kind, int status)
        {
            switch (kind)
            {
                // Any HTTP status below 500 counts as http_4xx, so 302 and 404 both give http_4xx,
                // while 503 gives http_5xx.
                case "http": return status < 500 ? "http_4xx" : "http_5xx";
                case "dns": return "transport_dns";
                case "timeout": return "transport_timeout";
                case "tls": return "transport_tls";
                default: return "transport_other";
            }
        }

        public static void Shutdown()
        {
            try
            {
                _impl.Flush();
                if (_httpSink != null)
                {
                    // Consent is checked again here, so consent withdrawn during the session
                    // disables the queue before the sink stops.
                    if (!Consent()) _httpSink.DisableOfflineQueue(QueuePath);
                    _httpSink.Stop();
                    _httpSink = null;
                }
                _impl = NoOpTelemetry.Instance;
            }
            catch { }
        }

        public static void Track(string eventName, params object[] keyValuePairs)
        {
            if (keyValuePairs == null || keyValuePairs.Length == 0)
            {
                Instance.Track(eventName, null);
                return;
            }
            var dict = new System.Collections.Generic.Dictionary<string, object>(keyValuePairs
                .Length / 2);
            // A trailing unpaired argument is ignored. Pairs with a non-string key or a null value
            // are skipped, and a repeated key keeps its last value, so ("a",1,"b",null,"c") yields
            // {a:1}.
            for (int i = 0; i + 1 < keyValuePairs.Length; i += 2)
            {
                if (keyValuePairs[i] is string key && keyValuePairs[i + 1] != null)
                    dict[key] = keyValuePairs[i + 1];
            }
            Instance.Track(eventName, dict);
        }
    }
}
