/*
 * Writes one compact log line for each message crossing between the web pane and the host,
 * reducing the JSON to its type, id, card and button ids, result code and delivery outcome.
 * Inbound logs what the pane sends. Queued, Deliver, NotQueued and Outbound log answers going to
 * the pane, and Deliver runs the post delegate itself and maps its result to an Outcome before
 * calling Outbound. Read classes an outgoing message as a reply when it has an id, or as a card
 * event, and leaves Kind null for anything else. Inbound, Queued and Outbound catch their own
 * exceptions and log only the exception type name.
 */
using System;
using System.Collections.Generic;
using VitSchedules.Core.Json;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// What happened to a message between the pane and the host. Exception
    /// type names only - no paths, titles, model names or file contents: a
    /// field user sends the log.
    /// </summary>
    internal static class SolrivelPaneTrace
    {
        /// <summary>
        /// Written in place of an empty field, so an absent id or card id still shows as a token
        /// instead of vanishing from the line.
        /// </summary>
        private const string Empty = "-";

        /// <summary>What came out of handing an answer to the pane.</summary>
        internal enum Outcome
        {
            Posted,
            NoWebview,
            Disposed,
            NoUiThread,
            Failed,
        }

        public static void Inbound(string json)
        {
            try
            {
                string id;
                string type;
                string data;
                // A null message is parsed as an empty string.
                MiniJson.ParseEnvelope(json ?? "", out id, out type, out data);
                if (type == "cardAction")
                {
                    // When data is just an empty object, cardId and buttonId are looked up on the
                    // whole message instead, so they are found whether they sit inside data or
                    // beside it.
                    var payload = Dict(data.Trim() == "{}" ? json : data);
                    SolrivelHostLog.Write("pane_in", Tok(type), Tok(id),
                        Tok(Str(payload, "cardId")), Tok(Str(payload, "buttonId")));
                }
                else
                {
                    SolrivelHostLog.Write("pane_in", Tok(type), Tok(id));
                }
            }
            catch (Exception error)
            {
                SolrivelHostLog.Write("pane_parse_failed", error.GetType().Name);
            }
        }

        public static void Queued(string json)
        {
            try
            {
                var kind = Read(json);
                // Messages that are neither replies nor card events are not logged when queued.
                if (kind.Kind == null)
                {
                    return;
                }
                if (kind.Kind == "reply")
                {
                    SolrivelHostLog.Write("pane_out_queued", Tok(kind.Id));
                }
                else
                {
                    SolrivelHostLog.Write("pane_event_queued", kind.Kind, Tok(kind.CardId));
                }
            }
            catch (Exception error)
            {
                SolrivelHostLog.Write("pane_parse_failed", error.GetType().Name);
            }
        }

        /// <summary>
        /// Hands one answer to the pane, and reports what happened. The post is
        /// passed in as a delegate; anything <paramref name="post"/> throws is
        /// reported as a failure rather than escaping to the caller.
        /// </summary>
        public static Outcome Deliver(string json, bool disposed, Action post)
        {
            Outcome outcome;
            string detail = "";
            // A disposed pane takes precedence over a missing delegate, and post runs only when
            // both checks pass.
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
                    // For example, an InvalidOperationException from post logs a reply as
                    // pane_out_failed with that type name as its detail.
                    detail = error.GetType().Name;
                }
            }
            Outbound(json, outcome, detail);
            return outcome;
        }

        public static void NotQueued(string json)
        {
            // For an answer that never reached the UI thread; it is logged as dropped with status
            // no_ui_thread.
            Outbound(json, Outcome.NoUiThread, "");
        }

        /// <summary>
        /// One line per answer that crosses to the pane, and one for what
        /// happened to it there.
        /// </summary>
        public static void Outbound(string json, Outcome outcome = Outcome.Posted,
            string detail = "")
        {
            try
            {
                var kind = Read(json);
                if (kind.Kind == null)
                {
                    // An unrecognised message logs nothing unless delivery failed, in which case
                    // only the exception type is written.
                    if (outcome == Outcome.Failed)
                    {
                        // The unframed failure path reports its exception type in
                        // the detail.
                        SolrivelHostLog.Write("pane_dispatch_failed", Tok(detail));
                    }
                    return;
                }
                string status;
                // Status is read only by the dropped branches; Posted and Failed fall to the
                // default here but take their own branches below.
                switch (outcome)
                {
                    case Outcome.NoWebview: status = "no_webview"; break;
                    case Outcome.Disposed: status = "disposed"; break;
                    case Outcome.NoUiThread: status = "no_ui_thread"; break;
                    default: status = "no_ui_thread"; break;
                }
                if (kind.Kind == "reply")
                {
                    if (outcome == Outcome.Posted)
                    {
                        // A missing code logs as "-".
                        SolrivelHostLog.Write("pane_out", Tok(kind.Id), kind.Ok ? "ok" : "fail", Tok(kind.Code));
                    }
                    else if (outcome == Outcome.Failed)
                    {
                        SolrivelHostLog.Write("pane_out_failed", Tok(kind.Id), Tok(detail));
                    }
                    else
                    {
                        SolrivelHostLog.Write("pane_out_dropped", Tok(kind.Id), status);
                    }
                }
                else
                {
                    if (outcome == Outcome.Posted)
                    {
                        SolrivelHostLog.Write("pane_event", kind.Kind, Tok(kind.CardId));
                    }
                    else if (outcome == Outcome.Failed)
                    {
                        SolrivelHostLog.Write("pane_event_failed", kind.Kind, Tok(kind.CardId), Tok(detail));
                    }
                    else
                    {
                        SolrivelHostLog.Write("pane_event_dropped", kind.Kind, Tok(kind.CardId), status);
                    }
                }
            }
            catch (Exception error)
            {
                SolrivelHostLog.Write("pane_parse_failed", error.GetType().Name);
            }
        }

        /// <summary>
        /// Reduced view of an outgoing message: Kind is null, "reply", or the event name, and the
        /// string fields start as "" so Tok can read them.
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
        /// Shapes for typed deserialization of data.cardId alone; the property names match the JSON
        /// keys.
        /// </summary>
        private sealed class CardRef
        {
            public string cardId { get; set; }
        }

        private sealed class CardEnvelope
        {
            public CardRef data { get; set; }
        }

        private static Out Read(string json)
        {
            var result = new Out { Id = "", Code = "", CardId = "" };
            var doc = Dict(json);
            if (doc == null)
            {
                return result;
            }
            var id = Str(doc, "id");
            // A non-empty id takes precedence, so a message carrying both an id and an event is
            // logged as a reply.
            if (id.Length > 0)
            {
                result.Kind = "reply";
                result.Id = id;
                result.Code = Str(doc, "code");
                object okValue;
                // Only a JSON boolean true counts as ok; a string "true" or a missing field gives
                // false.
                result.Ok = doc.TryGetValue("ok", out okValue) && okValue is bool && (bool)okValue;
                return result;
            }
            var eventType = Str(doc, "event");
            if (eventType == "card" || eventType == "cardUpdate")
            {
                // The message is parsed a second time, into CardEnvelope, to reach the nested
                // cardId.
                var card = MiniJson.Deserialize<CardEnvelope>(json);
                result.Kind = eventType;
                result.CardId = card != null && card.data != null ? (card.data.cardId ?? "") : "";
            }
            return result;
        }

        public static void Dropped(string reason)
        {
            SolrivelHostLog.Write("pane_dropped", reason);
        }

        public static void DispatchFailed(Exception error)
        {
            SolrivelHostLog.Write("pane_dispatch_failed", error.GetType().Name);
        }

        private static string Tok(string s)
        {
            return s.Length == 0 ? Empty : s;
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            // A missing key and a non-string value such as a number, boolean or nested object both
            // read as "".
            string s = d != null && d.TryGetValue(key, out v) ? v as string : null;
            return s ?? "";
        }

        private static Dictionary<string, object> Dict(object source)
        {
            // A dictionary that is already parsed passes through, a string is parsed as JSON, and
            // any other object gives null, which Str reads as empty.
            var d = source as Dictionary<string, object>;
            if (d != null)
            {
                return d;
            }
            var s = source as string;
            if (s != null)
            {
                return MiniJson.Deserialize<Dictionary<string, object>>(s);
            }
            return null;
        }
    }
}
