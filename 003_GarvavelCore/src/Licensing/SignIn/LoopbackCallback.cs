using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Core.Licensing.SignIn
{
    public sealed class LoopbackCallback : IDisposable
    {
        private readonly TcpListener _listener;

        public LoopbackCallback()
        {
            // Port 0 lets the OS pick a free port, which Port then reads back.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public string RedirectUri => "http://127.0.0.1:" + Port + "/cb";

        /// <summary>
        /// ממתינים לחזרה מהדפדפן.
        /// </summary>
        public async Task<CallbackResult> WaitAsync(string expectedState, TimeSpan timeout,
                                                    Action<string, string> log = null,
                                                    CancellationToken ct = default,
                                                    Func<DateTime> utcNow = null)
        {
            // The timeout runs from the start of this call across all connections, not per
            // connection.
            var now = utcNow ?? (() => DateTime.UtcNow);
            var start = now();
            Task<TcpClient> accept = null;
            try
            {
                while (true)
                {
                    if (ct.IsCancellationRequested) { Log(log, "revit_signin_cancel", ""); return new CallbackResult(CallbackOutcome.Canceled); }
                    if (now() - start >= timeout) { Log(log, "revit_signin_timeout", ""); LicDiag.Err("sign_in", "callback", Garvavel.Core.Diagnostics.DiagReason.timeout); return new CallbackResult(CallbackOutcome.Timeout); }

                    // A single accept task is kept across passes, and a new one starts only after
                    // the previous one completes, so pending accepts do not pile up.
                    accept = accept ?? _listener.AcceptTcpClientAsync();
                    // When ct fires, the delay ends canceled and WhenAny returns it without
                    // throwing; the next pass then returns Canceled.
                    if (await Task.WhenAny(accept, Task.Delay(100, ct)).ConfigureAwait(false) != accept) continue;
                    var t = accept;
                    accept = null;

                    // If the accept faulted, reading Result throws out of WaitAsync.
                    using (var client = t.Result)
                    using (var stream = client.GetStream())
                    {
                        // The read is polled like the accept, so a connection that never sends a
                        // request line cannot hold off the cancel and timeout checks.
                        var read = ReadTarget(stream);
                        while (!read.IsCompleted && !ct.IsCancellationRequested && now() - start < timeout)
                            await Task.WhenAny(read, Task.Delay(100, ct)).ConfigureAwait(false);
                        // A read still running at timeout or cancel is abandoned, and its fault is
                        // observed. The connection closes, and the next pass returns Canceled or
                        // Timeout.
                        if (!read.IsCompleted) { read.ContinueWith(x => { _ = x.Exception; }, TaskContinuationOptions.OnlyOnFaulted); continue; }
                        var target = await read.ConfigureAwait(false);
                        // For example, "/cb?state=s&code=c" splits into path "/cb" and query
                        // "state=s&code=c"; a non-GET request gives target "" and so a 404.
                        var q = target.IndexOf('?');
                        var path = q < 0 ? target : target.Substring(0, q);
                        var query = q < 0 ? "" : target.Substring(q + 1);

                        if (path != "/cb") { await Respond(stream, 404, "").ConfigureAwait(false); continue; }

                        var state = Param(query, "state");
                        // A missing or different state ends the wait at once instead of waiting
                        // for another request.
                        if (state == null || !string.Equals(state, expectedState, StringComparison.Ordinal))
                        {
                            Log(log, "revit_signin_state_mismatch", "");
                            LicDiag.Err("sign_in", "callback", Garvavel.Core.Diagnostics.DiagReason.state_mismatch);
                            await Respond(stream, 400, Page("הבקשה לא יצאה מה-Revit הזה.",
                                                             "This request did not come from this Revit.")).ConfigureAwait(false);
                            return new CallbackResult(CallbackOutcome.StateMismatch);
                        }

                        var error = Param(query, "error");
                        if (error != null)
                        {
                            // error_description and error are joined and searched for an AADSTS
                            // code of five or six digits. A found code, such as AADSTS12345,
                            // replaces the raw error as ErrorCode. AADSTS53000 and AADSTS53003 are
                            // logged with the ca_blocked reason, and all other errors with
                            // provider_unknown.
                            var m = Aadsts.Match((Param(query, "error_description") + " " + error));
                            var code = string.IsNullOrEmpty(m.Value) ? null : m.Value;
                            bool ca = code == "AADSTS53000" || code == "AADSTS53003";
                            Log(log, ca ? "signin_ca_blocked" : "revit_signin_provider_error", code ?? error);
                            LicDiag.Err("sign_in", "callback", ca ? Garvavel.Core.Diagnostics.DiagReason.ca_blocked : Garvavel.Core.Diagnostics.DiagReason.provider_unknown);
                            await Respond(stream, 200, Page("הכניסה לא הושלמה. אפשר לחזור ל-Revit.",
                                                              "Sign-in did not complete. You can go back to Revit.")).ConfigureAwait(false);
                            return new CallbackResult(CallbackOutcome.ProviderError, null, code ?? error);
                        }

                        var authCode = Param(query, "code");
                        // An error is checked before the code, so a callback carrying both is
                        // treated as a provider error.
                        if (string.IsNullOrEmpty(authCode))
                        {
                            Log(log, "revit_signin_provider_error", "no_code");
                            LicDiag.Err("sign_in", "callback", Garvavel.Core.Diagnostics.DiagReason.no_code);
                            await Respond(stream, 400, Page("הכניסה לא הושלמה. אפשר לחזור ל-Revit.",
                                                              "Sign-in did not complete. You can go back to Revit.")).ConfigureAwait(false);
                            return new CallbackResult(CallbackOutcome.ProviderError, null, "no_code");
                        }

                        await Respond(stream, 200, Page("אפשר לחזור ל-Revit.", "You can go back to Revit.")).ConfigureAwait(false);
                        return new CallbackResult(CallbackOutcome.Code, authCode);
                    }
                }
            }
            finally
            {
                // A pending accept left behind on return has its fault observed, so a later
                // failure, such as when Dispose stops the listener, is not left unobserved.
                accept?.ContinueWith(x => { _ = x.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        static void Log(Action<string, string> log, string ev, string detail) { try { log?.Invoke(ev, detail); } catch { } }

        /// <summary>
        /// Reads until the first CRLF, the end of the stream, or 16 KB. The limit is checked before
        /// each 8 KB read, so up to 24575 characters can arrive. Returns the request target only
        /// for a GET line with at least two parts, and "" otherwise.
        /// </summary>
        private static async Task<string> ReadTarget(NetworkStream stream)
        {
            var buf = new byte[8192];
            var text = new StringBuilder();
            while (text.Length < 16 * 1024)
            {
                var n = await stream.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false);
                if (n <= 0) break;
                text.Append(Encoding.ASCII.GetString(buf, 0, n));
                if (text.ToString().Contains("\r\n")) break;
            }
            var line = text.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None)[0].Split(' ');
            return line.Length >= 2 && line[0] == "GET" ? line[1] : "";
        }

        /// <summary>
        /// Returns the first pair whose name matches exactly, with null when absent and "" when
        /// present but empty. '+' becomes a space before percent-decoding, so "code=a%2Bb+c" gives
        /// "a+b c".
        /// </summary>
        internal static string Param(string query, string name)
        {
            foreach (var pair in query.Split('&'))
            {
                var eq = pair.IndexOf('=');
                if (eq > 0 && pair.Substring(0, eq) == name)
                    return Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
            return null;
        }

        private static string Page(string he, string en)
        {
            // Both texts are HTML-encoded; the page is right-to-left, with the English paragraph
            // set left-to-right.
            return "<!doctype html><html lang=\"he\" dir=\"rtl\"><meta charset=\"utf-8\">"
                 + "<title>Garvavel</title>"
                 + "<body style=\"font-family:Heebo,Arial,sans-serif;background:#F2EEE4;color:#1C1B18;padding:40px\">"
                 + "<p>" + WebUtility.HtmlEncode(he) + "</p><p dir=\"ltr\">" + WebUtility.HtmlEncode(en) + "</p>"
                 + "</body></html>";
        }

        private static readonly Regex Aadsts = new Regex(@"AADSTS\d{5,6}", RegexOptions.CultureInvariant);

        private static async Task Respond(NetworkStream s, int status, string html)
        {
            var body = Encoding.UTF8.GetBytes(html);
            // Any status other than 200 or 404 is labeled Bad Request.
            var reason = status == 200 ? "OK" : (status == 404 ? "Not Found" : "Bad Request");
            // Content-Length counts UTF-8 bytes, not characters, since each Hebrew letter takes
            // two bytes.
            var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + reason + "\r\n" +
                                                "Content-Type: text/html; charset=utf-8\r\n" +
                                                "Content-Length: " + body.Length + "\r\n" +
                                                "Connection: close\r\n\r\n");
            await s.WriteAsync(head, 0, head.Length).ConfigureAwait(false);
            await s.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
        }

        public void Dispose()
        {
            // Errors from stopping the listener are swallowed.
            try { _listener.Stop(); } catch { }
        }
    }
}
