using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.State;

namespace Garvavel.Core.Telemetry
{
    /// <summary>
    /// Telemetry (v1) sink: builds a small JSON envelope and POSTs it to the configured endpoint
    /// in the background. Metadata only — never building content.
    /// Decoupled from the other Garvavel components by shared convention (this JSON body) only.
    /// </summary>
    public sealed class HttpJsonSink : GuardedTelemetry, IDroppableTelemetry
    {
        private const int SchemaVersion = 1;
        private const int MaxQueueDepth = 256; // pending envelopes are bounded by design
        private const int MaxBackoffMs = 60000;
        private readonly TelemetryConfig _cfg;
        private readonly string _appVersion;
        private readonly string _revitYear;
        private readonly Thread _worker;
        private volatile bool _stop;
        private string _queuePath;

        /// <summary>
        /// Opt-in offline queue: envelopes a prior session left on disk at <paramref name="path"/> are loaded
        /// into this run's queue, the file is removed, and <see cref="Stop"/> will save what is still pending there.
        /// </summary>
        public void EnableOfflineQueue(string path)
        {
            _queuePath = path;
            // Loaded entries go through the bounded queue, so overflow beyond MaxQueueDepth is
            // handled by SendQueue as for live events.
            foreach (string stale in QueueStore.Load(path)) _queue.Enqueue(stale);
            // The file is deleted right after loading so a crash before Stop cannot resend the
            // same envelopes next session.
            QueueStore.Delete(path);
            _wake.Set();
        }

        /// <summary>
        /// Symmetric with <see cref="EnableOfflineQueue"/>. Opting out means nothing unsent is delivered later, so the
        /// queue file is erased and nothing is saved on <see cref="Stop"/>.
        /// </summary>
        public void DisableOfflineQueue(string path)
        {
            _queuePath = null;
            // Deletes the given path even if a different path was enabled earlier.
            QueueStore.Delete(path);
        }

        private readonly SendQueue _queue = new SendQueue(MaxQueueDepth);
        private readonly ManualResetEventSlim _wake = new ManualResetEventSlim(false);
        private DateTime _lastFailureNoteUtc = DateTime.MinValue;

        /// <summary>
        /// Classification of the last failed delivery attempt ("none" after a success), so diagnostics
        /// can explain why events may still be pending.
        /// </summary>
        public string LastFailureCode { get; private set; } = "none";

        public int LastFailureHttpStatus { get; private set; }

        public HttpJsonSink(TelemetryConfig cfg, string appVersion, string revitYear)
        {
            _cfg = cfg ?? throw new ArgumentNullException(nameof(cfg));
            _appVersion = appVersion ?? "";
            _revitYear = revitYear ?? "";

            // OR-ing adds TLS 1.2 without removing protocols already enabled process-wide; a
            // failure to set it is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }

            _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "Garvavel.Telemetry" };
            _worker.Start();
        }

        public override void Flush() { _wake.Set(); }

        protected override void WriteSanitized(string eventName,
            IReadOnlyDictionary<string, object> sanitizedProperties)
        {
            string json = BuildEnvelope(eventName, sanitizedProperties);
            // The envelope is built at enqueue time, so its timestamp and license state reflect
            // when the event happened, not when it is sent.
            _queue.Enqueue(json);
            _wake.Set();
        }

        public void DropQueued()
        {
            _queue.Drop();
            if (_queuePath != null) QueueStore.Delete(_queuePath); // the file is no fresher than what we are dropping
        }

        public void Stop()
        {
            _stop = true;
            _wake.Set();
            // Waits at most 500 ms for an in-flight send; an unfinished send's envelope remains in
            // the snapshot saved next.
            try { _worker.Join(500); } catch { }
            // Opt-in offline queue carries pending envelopes to the next session.
            // No-op when _queuePath is null (default).
            if (_queuePath != null) QueueStore.Save(_queuePath, _queue.Snapshot());
        }

        private string BuildEnvelope(string eventName, IReadOnlyDictionary<string, object> props)
        {
            return TelemetryEnvelope.Build(eventName, props, InstallIdProvider.Get(),
                _appVersion, _revitYear, Licensing.LicenseManager.Check(),
                DateTime.UtcNow);
        }

        // --- tiny hand-rolled JSON writer (no external JSON dependency) -----------------

        internal static void AppendValue(StringBuilder sb, object value)
        {
            if (value == null) { sb.Append("null"); return; }

            if (value is bool b) { sb.Append(b ? "true" : "false"); return; }
            if (value is string s) { sb.Append('"').Append(JsonEscape(s)).Append('"'); return; }

            // Only sequences of strings become JSON arrays; other collections fall through to
            // ToString.
            if (value is IEnumerable<string> arr)
            {
                sb.Append('[');
                bool first = true;
                foreach (string item in arr)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append('"').Append(JsonEscape(item)).Append('"');
                }
                sb.Append(']');
                return;
            }

            // Numerics and anything else: invariant culture, no thousands separators.
            sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        internal static string JsonEscape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.AppendFormat("\\u{0:x4}", (int)c);
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        // --- background worker ----------------------------------------------------------

        /// <summary>
        /// Sends the head of the queue; on success it is removed, on failure it is retried after an
        /// exponential backoff capped at <see cref="MaxBackoffMs"/>.
        /// </summary>
        private void WorkerLoop()
        {
            int backoffMs = 0;
            while (!_stop)
            {
                // The 2 s timeout re-checks the queue and _stop even with no wake signal.
                _wake.Wait(2000);
                _wake.Reset();

                string json = _queue.Peek(out int ticket);
                if (json == null) { backoffMs = 0; continue; }
                // The ticket detects a drop between Peek and send, so a dropped envelope is not
                // sent.
                if (!_queue.IsCurrent(ticket))
                    continue; // drained or truncated while we peeked

                // Dequeues only if the head is still the same envelope, so a concurrent drop and
                // re-fill is not removed by mistake.
                if (TrySend(json)) { _queue.TryDequeueIf(json); backoffMs = 0; }
                else { backoffMs = Math.Min(MaxBackoffMs, backoffMs == 0 ? 2000 : backoffMs * 2); if (!_stop) Thread.Sleep(backoffMs); }
            }
        }

        /// <summary>Maps a transport failure to a small taxonomy: dns/timeout/refused/tls/other.</summary>
        internal static string ClassifyWebStatus(WebExceptionStatus st)
        {
            switch (st)
            {
                case WebExceptionStatus.NameResolutionFailure: return "dns";
                case WebExceptionStatus.Timeout: return "timeout";
                case WebExceptionStatus.ConnectFailure: return "refused";
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure: return "tls";
                default: return "other";
            }
        }

        private void NoteFailure(string code, int httpStatus)
        {
            LastFailureCode = code;
            LastFailureHttpStatus = httpStatus;
            DateTime now = DateTime.UtcNow;
            // Failures are always recorded, but the observer is called at most once per 30
            // minutes.
            if ((now - _lastFailureNoteUtc).TotalMinutes < 30) return;
            _lastFailureNoteUtc = now;
            try
            {
                OnSendFailure?.Invoke(code, httpStatus);
            }
            catch { }
        }

        /// <summary>Observer notified at most once per 30 minutes of a failed send. code=http/dns/timeout/refused/tls/other, httpStatus=0 unless code=http.</summary>
        public Action<string, int> OnSendFailure;

        private bool TrySend(string jsonBody)
        {
            // A missing or non-https endpoint returns false and retries with backoff, without
            // calling NoteFailure.
            if (string.IsNullOrEmpty(_cfg.EndpointUrl)) return false;
            // The backend is HTTPS-only: never ship events in cleartext.
            if (!_cfg.EndpointUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return false;

            try
            {
                var req = (HttpWebRequest)WebRequest.Create(_cfg.EndpointUrl);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.Timeout = 8000;
                req.ReadWriteTimeout = 8000;
                req.UserAgent = $"Garvavel/{_appVersion}";
                if (!string.IsNullOrEmpty(_cfg.ApiKey)) req.Headers["X-Garvavel-Key"] = _cfg.ApiKey;

                byte[] bytes = Encoding.UTF8.GetBytes(jsonBody);
                // ContentLength is the UTF-8 byte count, not the string length.
                req.ContentLength = bytes.Length;
                using (Stream s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);

                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    int code = (int)resp.StatusCode;
                    if (code >= 200 && code < 300)
                    {
                        LastFailureCode = "none";
                        LastFailureHttpStatus = 0;
                        return true;
                    }
                    NoteFailure("http", code);
                    return false;
                }
            }
            catch (WebException wex)
            {
                // A non-2xx answer usually arrives as a WebException carrying the response, so its
                // status is still reported as "http".
                int sc = wex.Response is HttpWebResponse wr ? (int)wr.StatusCode : 0;
                GarvavelLog.Write("telemetry.send.fail", "type=WebException status=" + wex.Status
                    + " http=" + sc);
                NoteFailure(sc > 0 ? "http" : ClassifyWebStatus(wex.Status), sc);
                return false;
            }
            catch (Exception ex)
            {
                // The send path must not throw into the add-in. Only the TYPE is logged — the
                // exception MESSAGE can embed a URL with query params.
                GarvavelLog.Write("telemetry.send.fail", "type=" + ex.GetType().Name);
                NoteFailure("other", 0);
                return false;
            }
        }
    }
}
