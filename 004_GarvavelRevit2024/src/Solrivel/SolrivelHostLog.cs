using System;
using System.Collections.Generic;
using Garvavel.Core.State;

namespace Garvavel.Revit2024.Solrivel
{
    // Host-scoped: wired only by the Revit add-in, read by nothing else.
    internal static class SolrivelHostLog
    {
        internal const string Tag = "solrivel.host";
        // Test seam: everything that follows Codes (the token pass, the
        // suppression of a throwing sink) is otherwise reachable only through a
        // failed disk write. Null routes to the real GarvavelLog.
        internal static Action<string>? LineSink;

        // The allowlist of codes: a line whose code is not here is dropped. Every
        // other argument goes through Clean, because a caller string may carry
        // CR/LF or a path.
        internal static readonly HashSet<string> Codes = new HashSet<string>(StringComparer.Ordinal)
        {
            "start", "register_failed", "show_failed", "webview",
            "runtime_missing", "files_missing", "files_warning", "controller_failed",
            "hostchanged_failed", "start_failed", "process_failed", "msg_not_string",
            "nav_blocked", "open_url_refused", "clipboard_failed",
            "font_missing", "badge_no_button", "badge_failed",
            "scan_failed", "telemetry_dropped",
            "pane_in", "pane_out", "pane_event", "pane_out_queued", "pane_out_dropped",
            "pane_out_failed", "pane_event_queued", "pane_event_dropped", "pane_event_failed",
            "pane_dropped", "pane_parse_failed", "pane_dispatch_failed",
            "autorun", "autorun_write_blocked", "autorun_write_allowed",
            "fix_run",
            "desktop_missing",
            "model_location",
            "engine_watch",
            "issue_failed",
            "toolopen_failed",
            "snapshot", "snapshot_failed",
        };

        public static void Write(string code, params string[] tokens)
        {
            try
            {
                // Codes outside the allowlist are dropped silently, including null.
                if (code is null || !Codes.Contains(code)) return;
                var line = code;
                if (tokens != null && tokens.Length > 0)
                {
                    var safe = new string[tokens.Length];
                    for (int i = 0; i < tokens.Length; i++) safe[i] = Clean(tokens[i]);
                    line += " " + string.Join(" ", safe);
                }
                // Text-neutral: the allowlist above is the vocabulary, a localised
                // line has no business in it. A throwing sink is swallowed here,
                // so logging stays best-effort.
                var sink = LineSink;
                // Tokens are space-joined, so a token's redaction is what keeps a line on one
                // line.
                if (sink != null) sink(line); else GarvavelLog.Write(Tag, line);
            }
            catch (Exception) { }
        }

        // May a caller-supplied string be logged? An identifier passes, a path or
        // a URL does not: anything outside a small named character set is
        // redacted, rather than trying to name the bad strings.
        internal static string Clean(string? token)
        {
            if (token is null) return "";
            // Strings over 64 chars are redacted whole, whatever they contain.
            if (token.Length > 64) return "<redacted>";
            int hex = 0;
            foreach (char c in token)
            {
                // ASCII letter or digit, dot, underscore, hyphen: an exception
                // type name, an HRESULT, the add-in version, a control name.
                if (!(c < 128 && (char.IsLetterOrDigit(c) || c == '.' || c == '_' || c == '-')))
                    return "<redacted>";
                // Counts consecutive hex characters. A run of 20, as in a GUID or hash, redacts
                // the whole token, while shorter runs such as an HRESULT pass.
                hex = Uri.IsHexDigit(c) ? hex + 1 : 0;
                if (hex >= 20) return "<redacted>"; // a machine id, username-grade
            }
            return token;
        }
    }
}
