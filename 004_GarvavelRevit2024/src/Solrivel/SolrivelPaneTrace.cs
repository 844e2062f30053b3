/*
 * Writes a log line through SolrivelHostLog for each pane message as it arrives, is queued, is
 * delivered, fails or is dropped. Read classifies outbound JSON: a non-empty "id" makes it a
 * reply, and otherwise a "card" or "cardUpdate" event makes it an event carrying its card id.
 * Deliver settles an Outcome from the disposed flag, a missing post action, or an exception thrown
 * by post, then passes it to Outbound to log. Parse errors in Inbound, Queued and Outbound are
 * caught and logged by exception type name only, and empty fields are written as "-".
 */
using System;
using System.Collections.Generic;
using VitSchedules.Core.Json;

namespace Garvavel.Revit2024.Solrivel
{
    /// Records every pane message where it is received, queued, delivered or lost, against the
    /// ids the page already sends.
    internal static class SolrivelPaneTrace
    {
        /// <summary>
        /// A null Kind means the message is neither a reply nor a card event. Read starts the other
        /// strings as empty so Tok can measure them.
        /// </summary>
        private struct Out
        {
            public string Kind;
            public string Id;
            public string Code;
            public string CardId;
            public bool Ok;
        }

        /// <summary>
        /// NoUiThread only arrives through NotQueued. Outbound logs every outcome other than Posted
        /// and Failed as a drop.
        /// </summary>
        internal enum Outcome
        {
            Posted,
            NoWebview,
            Disposed,
            NoUiThread,
            Failed,
        }

        /// <summary>
        /// Placeholder that keeps an empty field visible as its own token in the log line.
        /// </summary>
        private const string Empty = "-";

        /// <summary>
        /// The lower-case property names follow the JSON keys data and cardId, so deserialization
        /// can reach the nested card id.
        /// </summary>
        private sealed class CardEnvelope { public CardRef data { get; set; } }
        private sealed class CardRef { public string cardId { get; set; } }

        public static void Inbound(string json)
        {
            try
            {
                MiniJson.ParseEnvelope(json ?? "", out var id, out var t, out var d);
                if (t == "cardAction")
                {
                    // When the envelope's data is "{}", the whole message is searched instead, so
                    // cardId and buttonId are read from its top level.
                    var data = Dict(d.Trim() == "{}" ? json : d);
                    SolrivelHostLog.Write("pane_in",
                        Tok(t), Tok(id), Tok(Str(data, "cardId")), Tok(Str(data, "buttonId")));
                }
                else
                {
                    // Messages of other types log only their type and id.
                    SolrivelHostLog.Write("pane_in", Tok(t), Tok(id));
                }
            }
            catch (Exception parseError)
            {
                SolrivelHostLog.Write("pane_parse_failed", parseError.GetType().Name);
            }
        }

        public static void Queued(string json)
        {
            try
            {
                var o = Read(json);
                // Messages that are neither replies nor card events leave no queued line.
                if (o.Kind == null)
                {
                    return;
                }
                if (o.Kind == "reply")
                {
                    SolrivelHostLog.Write("pane_out_queued", Tok(o.Id));
                }
                else
                {
                    SolrivelHostLog.Write("pane_event_queued", o.Kind, Tok(o.CardId));
                }
            }
            catch (Exception parseError)
            {
                SolrivelHostLog.Write("pane_parse_failed", parseError.GetType().Name);
            }
        }

        /// Every delivery attempt leaves a line, so a pane message that never reached the page can
        /// be correlated. Only the reason is a code; never the card's content.
        public static Outcome Deliver(string json, bool disposed, Action post)
        {
            Outcome outcome;
            var detail = "";
            // Disposal is checked first, so post is never invoked on a disposed pane even when it
            // is present.
            if (disposed)
            {
                outcome = Outcome.Disposed;
            }
            else if (post == null)
            {
                outcome = Outcome.NoWebview;
            }
            else
            {
                try
                {
                    post();
                    outcome = Outcome.Posted;
                }
                catch (Exception error)
                {
                    outcome = Outcome.Failed;
                    detail = error.GetType().Name;      // a name, not Message, which can carry a path
                }
            }

            Outbound(json, outcome, detail);
            return outcome;
        }

        public static void NotQueued(string json)
        {
            // The message never reached the UI thread's queue, so it is logged as dropped with the
            // reason no_ui_thread.
            Outbound(json, Outcome.NoUiThread);
        }

        public static void Outbound(string json, Outcome outcome = Outcome.Posted, string detail = "")
        {
            try
            {
                var o = Read(json);
                if (o.Kind == null)
                {
                    // An unrecognised message is logged only when its dispatch failed, and then
                    // only by exception name.
                    if (outcome == Outcome.Failed)
                    {
                        SolrivelHostLog.Write("pane_dispatch_failed", Tok(detail));
                    }
                    return;
                }

                // The drop reason is computed up front but used only in the dropped branches.
                // Posted and Failed are handled before it is read.
                var why = outcome == Outcome.Disposed ? "disposed"
                        : outcome == Outcome.NoWebview ? "no_webview"
                        : "no_ui_thread";
                if (o.Kind == "reply")
                {
                    if (outcome == Outcome.Posted)
                    {
                        SolrivelHostLog.Write("pane_out", Tok(o.Id), o.Ok ? "ok" : "fail", Tok(o.Code));
                    }
                    else if (outcome == Outcome.Failed)
                    {
                        SolrivelHostLog.Write("pane_out_failed", Tok(o.Id), Tok(detail));
                    }
                    else
                    {
                        SolrivelHostLog.Write("pane_out_dropped", Tok(o.Id), why);
                    }
                }
                else
                {
                    if (outcome == Outcome.Posted)
                    {
                        SolrivelHostLog.Write("pane_event", o.Kind, Tok(o.CardId));
                    }
                    else if (outcome == Outcome.Failed)
                    {
                        SolrivelHostLog.Write("pane_event_failed", o.Kind, Tok(o.CardId), Tok(detail));
                    }
                    else
                    {
                        SolrivelHostLog.Write("pane_event_dropped", o.Kind, Tok(o.CardId), why);
                    }
                }
            }
            catch (Exception parseError)
            {
                SolrivelHostLog.Write("pane_parse_failed", parseError.GetType().Name);
            }
        }

        private static Out Read(string json)
        {
            var o = new Out { Id = "", Code = "", CardId = "" };
            var d = Dict(json);
            if (d == null)
            {
                return o;
            }

            // An id takes precedence, so a message carrying both "id" and "event" is treated as a
            // reply.
            var id = Str(d, "id");
            if (id.Length > 0)
            {
                o.Kind = "reply";
                o.Id = id;
                o.Code = Str(d, "code");
                // Ok is true only for a boolean true value. A missing key or a non-boolean value
                // counts as a failure.
                o.Ok = d.TryGetValue("ok", out var v) && v is bool b && b;
                return o;
            }

            var ev = Str(d, "event");               // not "type": Solrivel's own outbound discriminator
            if (ev == "card" || ev == "cardUpdate")
            {
                // The JSON is deserialized a second time to reach the nested data.cardId. A
                // missing card id becomes empty.
                var env = MiniJson.Deserialize<CardEnvelope>(json);
                o.Kind = ev;
                o.CardId = env?.data?.cardId ?? "";
            }
            return o;
        }

        /// A message the pane dropped before it could be a reply or an event. Carries no payload.
        public static void Dropped(string reason)
        {
            // The reason is written as given, without passing through Tok.
            SolrivelHostLog.Write("pane_dropped", reason);
        }

        public static void DispatchFailed(Exception error)
        {
            // Only the exception's type name is logged, never its message.
            SolrivelHostLog.Write("pane_dispatch_failed", error.GetType().Name);
        }

        private static string Tok(string s)
        {
            // Maps an empty string to "-", so an empty card id is logged as "-".
            return s.Length == 0 ? Empty : s;
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            // A null dictionary, a missing key or a non-string value all yield an empty string.
            return d != null && d.TryGetValue(key, out var v) && v is string s ? s : "";
        }

        private static Dictionary<string, object> Dict(object source)
        {
            // A dictionary that is already parsed is returned as it is, a string is parsed, and
            // any other type yields null.
            if (source is Dictionary<string, object> d)
            {
                return d;
            }
            return source is string json ? MiniJson.Deserialize<Dictionary<string, object>>(json) : null;
        }
    }
}
