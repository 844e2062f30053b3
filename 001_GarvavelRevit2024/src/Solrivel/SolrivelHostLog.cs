using System;
using System.Collections.Generic;
using Garvavel.Core.State;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// This host's one log funnel — a thin delegate of Garvavel.Core.State.GarvavelLog under
    /// its own tag. <see cref="Write(string, string[])"/> restricts to <see cref="Codes"/> —
    /// an unknown code writes NOTHING — and every token is cleaned before it is written.
    /// </summary>
    internal static class SolrivelHostLog
    {
        internal const string Tag = "solrivel.host";

        /// <summary>The CLOSED vocabulary of codes.</summary>
        internal static readonly HashSet<string> Codes = new HashSet<string>(StringComparer.Ordinal)
        {
            "start", "register_failed", "show_failed", "webview",
            "runtime_missing", "files_missing", "files_warning",
            "controller_failed", "hostchanged_failed", "start_failed", "process_failed",
            "msg_not_string", "nav_blocked", "open_url_refused", "clipboard_failed",
            "font_missing", "badge_no_button", "badge_failed", "scan_failed",
            "telemetry_dropped",
            // Pane relay.
            "pane_in", "pane_out", "pane_event",
            "pane_out_queued", "pane_out_dropped", "pane_out_failed",
            "pane_event_queued", "pane_event_dropped", "pane_event_failed",
            "pane_dropped", "pane_parse_failed", "pane_dispatch_failed",
            "autorun", "autorun_write_blocked", "autorun_write_allowed", "fix_run",
            "desktop_missing", "model_location", "engine_watch", "issue_failed",
            "snapshot", "snapshot_failed",
        };

        /// <summary>When non-null, formatted lines route HERE instead of GarvavelLog.</summary>
        internal static Action<string> LineSink;

        /// <summary>Writes <c>code</c> plus zero or more cleaned tokens, space-joined.
        /// An unknown code, or ANY throw, is swallowed — the log funnel never
        /// breaks Revit's thread pool.</summary>
        public static void Write(string code, params string[] tokens)
        {
            try
            {
                // The code itself is not cleaned, so only this fixed set of strings ever reaches
                // the log.
                if (code == null || !Codes.Contains(code)) return;
                var line = code;
                if (tokens != null && tokens.Length > 0)
                {
                    var clean = new string[tokens.Length];
                    for (var i = 0; i < tokens.Length; i++) clean[i] = Clean(tokens[i]);
                    line += " " + string.Join(" ", clean);
                }
                // Read once so a concurrent reset cannot null it between the check and the call.
                var sink = LineSink;
                if (sink != null) sink(line);
                else GarvavelLog.Write(Tag, line);
            }
            catch (Exception) { }                              // the log funnel never breaks Revit
        }

        /// <summary>Tokens longer than 64 chars, outside <c>[A-Za-z0-9._-]</c>, or holding a
        /// run of 20 or more hex digits are replaced with <c>&lt;redacted&gt;</c>.</summary>
        internal static string Clean(string token)
        {
            if (token == null) return "";
            if (token.Length > 64) return "<redacted>";
            var hex = 0;
            foreach (var c in token)
            {
                var ok = (c < 128)
                         && (char.IsLetterOrDigit(c) || c == '.' || c == '_' || c == '-');
                if (!ok) return "<redacted>";
                // Counts only consecutive hex digits; any other character resets the run.
                hex = Uri.IsHexDigit(c) ? hex + 1 : 0;
                if (hex >= 20) return "<redacted>";
            }
            return token;
        }
    }
}
