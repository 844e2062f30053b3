using System;
using System.IO;
using System.Net;
using System.Text;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.State;

namespace Garvavel.Core.Telemetry
{
    /// <summary>
    /// Synchronous (time-boxed) POST of a single <see cref="IssueReport"/> to the
    /// `reportIssue` endpoint. No async/await; explicit Timeout/ReadWriteTimeout, and
    /// byte[] + ContentLength + GetRequestStream for the body.
    /// </summary>
    public static class IssueReportSender
    {
        /// <summary>
        /// Eight seconds for both the connect/response timeout and each stream read or write, so a
        /// hung server cannot freeze the Send button for longer than about that per phase.
        /// </summary>
        private const int TimeoutMs = 8000; // an interactive "Send" button, not background queue drain
        private static bool _tlsConfigured;

        /// <summary>
        /// Derives the `reportIssue` endpoint URL from the `recordEvent` endpoint URL by
        /// path rule ("/recordEvent" → "/reportIssue"); any other https URL gets
        /// "/reportIssue" appended. Returns null for an empty or non-https URL.
        /// </summary>
        public static string DeriveReportUrl(string endpointUrl)
        {
            // Null here means "no usable report URL"; Send turns that into a NotConfigured outcome
            // rather than an exception.
            if (string.IsNullOrWhiteSpace(endpointUrl)) return null;
            string u = endpointUrl.Trim();
            if (u.StartsWith("https://", StringComparison.OrdinalIgnoreCase) == false) return null;
            string trimmed = u.TrimEnd('/');
            int lastSlash = trimmed.LastIndexOf('/');
            bool endsWithRecordEvent = lastSlash >= 0 &&
                trimmed.Substring(lastSlash + 1).Equals("recordEvent", StringComparison.OrdinalIgnoreCase);
            return endsWithRecordEvent ? trimmed.Substring(0, lastSlash + 1) + "reportIssue"
                                   : trimmed + "/reportIssue";
        }

        private static void Fail(DiagReason reason, Exception ex = null)
        {
            Diag.Error("telemetry", "report", reason, ex);
        }

        private static DiagReason StatusReason(int code)
        {
            // Any code below 400 that reaches here is filed under network, since only 4xx and 5xx
            // have their own reasons.
            return code >= 500 ? DiagReason.http_5xx : (code >= 400 ? DiagReason.http_4xx : DiagReason.network);
        }

        public static IssueReportResult Send(IssueReport report, string endpointUrl, string apiKey)
        {
            // A missing report is a caller bug and is the only case that throws; every send
            // failure is returned as a result.
            if (report == null) throw new ArgumentNullException("report");
            string url = DeriveReportUrl(endpointUrl);
            if (url == null || string.IsNullOrWhiteSpace(apiKey))
            {
                Fail(DiagReason.not_configured);
                return new IssueReportResult(IssueReportOutcome.NotConfigured, null);
            }
            // Idempotent but guarded.
            if (!_tlsConfigured)
            {
                // OR-ing keeps whatever protocols the host already enabled and only adds TLS 1.2;
                // the flag is set even if this throws, so it is tried once per process.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
                catch { /* ignore */ }
                _tlsConfigured = true;
            }

            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.Timeout = TimeoutMs;
                req.ReadWriteTimeout = TimeoutMs;
                // AppVersion is appended as given; a null version yields "Garvavel/" with nothing
                // after it.
                req.UserAgent = "Garvavel/" + report.AppVersion;
                req.Headers["X-Garvavel-Key"] = apiKey;

                byte[] body = Encoding.UTF8.GetBytes(report.BuildJson());
                // ContentLength must be set before GetRequestStream, and it is the UTF-8 byte
                // count, not the JSON's character count.
                req.ContentLength = body.Length;
                using (var stream = req.GetRequestStream()) stream.Write(body, 0, body.Length);

                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    int code = (int)resp.StatusCode;
                    // HttpWebRequest normally throws for 4xx/5xx, so non-2xx answers are mostly
                    // handled in the WebException branch below.
                    if (code == 204 || (code >= 200 && code < 300))
                        return new IssueReportResult(IssueReportOutcome.Sent, null);
                    // A non-2xx answer is reported as a failure to this UI caller so it can
                    // surface "not received — try again"; it is never rethrown.
                    Fail(StatusReason(code));
                    return new IssueReportResult(IssueReportOutcome.NetworkError, "status_" + code);
                }
            }
            catch (WebException wex)
            {
                // Protocol errors carry the server response; timeouts and DNS or connection
                // failures leave it null and fall through to the type-only log.
                var resp = wex.Response as HttpWebResponse;
                if (resp != null) using (resp)
                {
                    int code = (int)resp.StatusCode;
                    // Only the numeric status is logged, never the response body.
                    GarvavelLog.Write("reportIssue.send.fail", "status=" + code.ToString());
                    if (code == 401)
                    {
                        // A rejected key is a distinguishable outcome from a network failure.
                        Fail(DiagReason.bad_key);
                        return new IssueReportResult(IssueReportOutcome.BadKey, "status_401");
                    }
                    if (code == 400)
                    {
                        // The server's answer for a client-caused validation failure; kept
                        // distinct from a wrong key. Never rethrown.
                        Fail(DiagReason.validation_failed);
                        return new IssueReportResult(IssueReportOutcome.ValidationFailed, "status_400");
                    }
                    Fail(StatusReason(code));
                    return new IssueReportResult(IssueReportOutcome.NetworkError, "status_" + code);
                }
                // Never echo an exception MESSAGE (it can embed the key, JSON body, or URL);
                // the TYPE name is safe and is what hand-debugging actually needed.
                GarvavelLog.Write("reportIssue.send.fail", "type=" + wex.GetType().Name);
                Fail(DiagReason.network, wex);
                return new IssueReportResult(IssueReportOutcome.NetworkError, wex.GetType().Name);
            }
            catch (Exception ex)
            {
                GarvavelLog.Write("reportIssue.send.fail", "type=" + ex.GetType().Name);
                Fail(DiagReason.network, ex);
                return new IssueReportResult(IssueReportOutcome.NetworkError, ex.GetType().Name);
            }
        }
    }
}
