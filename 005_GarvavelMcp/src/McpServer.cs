using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Garvavel.Mcp
{
    /// <summary>
    /// MCP protocol layer. An MCP server talks JSON-RPC 2.0 over stdin/stdout,
    /// one message per line.
    /// </summary>
    public sealed class McpServer
    {
        /// <summary>
        /// How often to tell the client a request is still running, on the
        /// progressToken the client gave with the call.
        /// </summary>
        private const int ProgressEveryMs = 20000;

        /// <summary>
        /// Supported protocol versions; the first entry is the one offered when a client asks for a
        /// version not in this list.
        /// </summary>
        private static readonly string[] Protocols = { "2025-06-18", "2025-03-26", "2024-11-05" };

        // Order defines the order tools appear in tools/list.
        private static readonly string[] Names =
        {
            "garvavel_status", "garvavel_scan_links", "garvavel_fix_text",
            "garvavel_read_log", "garvavel_list_fixed", "garvavel_license_status"
        };

        private readonly TextWriter _out;
        private readonly BridgeClient _bridge;
        /// <summary>
        /// Serialises every write to the output: replies from the read loop, from worker threads
        /// and from progress timers all share one stream, and unserialised writes could interleave
        /// two messages on one line.
        /// </summary>
        private readonly object _writeLock = new object();

        public McpServer(TextWriter output, BridgeClient bridge)
        {
            _out    = output;
            _bridge = bridge;
        }

        public void Run(TextReader input)
        {
            // Tool calls run on worker threads so the loop never goes deaf to other
            // requests while a long call is running.
            var calls = new List<Task>();

            string line;
            while ((line = input.ReadLine()) != null)
            {
                // Blank lines are skipped without a reply, so stray newlines from the client never
                // produce a parse error.
                if (line.Trim().Length == 0) continue;

                JsonObject msg;
                try
                {
                    // A line that parses to something other than an object (an array or a bare
                    // value) ends up null here and is answered as an invalid request below.
                    msg = Json.Parse(line) as JsonObject;
                }
                catch (JsonException)
                {
                    // The id cannot be known when the line does not parse, so the error carries a
                    // null id.
                    Send(Error(null, -32700, "Parse error"));
                    continue;
                }
                if (msg == null) { Send(Error(null, -32600, "Invalid Request")); continue; }

                string method = msg["method"] as string;

                // Notifications carry no id and expect no response.
                if (method == null || !msg.Has("id")) continue;

                object   id     = msg["id"];
                JsonObject prm = msg["params"] as JsonObject;

                switch (method)
                {
                    case "initialize":
                        Send(Result(id, Initialize(prm)));
                        break;
                    case "ping":
                        Send(Result(id, new JsonObject()));
                        break;
                    case "tools/list":
                        Send(Result(id, new JsonObject().With("tools", ToolList())));
                        break;
                    case "tools/call":
                        // Finished tasks are pruned on each call so the list holds only calls
                        // still running, however long the session lasts.
                        calls.RemoveAll(t => t.IsCompleted);
                        // The id and params are captured per request, so each worker answers its
                        // own call even when several overlap.
                        calls.Add(Task.Run(() => CallTool(id, prm)));
                        break;
                    default:
                        Send(Error(id, -32601, "Method not found"));
                        break;
                }
            }
            // Waits at most two seconds after input closes; a call still running after that is
            // abandoned when the process exits.
            Task.WaitAll(calls.ToArray(), 2000); // give last replies a moment to depart
        }

        private static JsonObject Initialize(JsonObject prm)
        {
            // Echo the requested protocol version when supported, else offer our own.
            string requested = prm?["protocolVersion"] as string ?? "";
            // For example, a request for "2025-03-26" is echoed back, while "2023-01-01" or a
            // missing version gets "2025-06-18".
            string version = Array.IndexOf(Protocols, requested) >= 0 ? requested : Protocols[0];

            string serverVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(
                System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion ?? "0.0.0";

            return new JsonObject()
                .With("protocolVersion", version)
                .With("capabilities", new JsonObject().With("tools", new JsonObject()))
                .With("serverInfo", new JsonObject()
                    .With("name", "garvavel-mcp")
                    .With("version", serverVersion));
        }

        private void CallTool(object id, JsonObject prm)
        {
            string     name = prm?["name"] as string ?? "";
            JsonObject args = prm?["arguments"] as JsonObject ?? new JsonObject();

            // The client's progressToken, if it gave one. Reporting progress on this
            // token (notifications/progress) tells the client a long call is still
            // running.
            object token = (prm?["_meta"] as JsonObject)?["progressToken"];

            // Report progress until the result is ready. Disposed before the response
            // is sent, so no notification can trail behind the reply.
            int beat = 0;
            // The first tick fires twenty seconds after the call starts, so a call that finishes
            // sooner sends no progress at all. Each tick raises the progress count by one: 1, 2, 3
            // and so on.
            using (new Timer(_ =>
            {
                // The timer runs even without a token, but it sends nothing when the client gave
                // none.
                if (token == null) return;
                Send(new JsonObject()
                    .With("jsonrpc", "2.0")
                    .With("method", "notifications/progress")
                    .With("params", new JsonObject()
                        .With("progressToken", token)
                        .With("progress", Interlocked.Increment(ref beat))));
            }, null, ProgressEveryMs, ProgressEveryMs))
            {
            JsonObject result;
            try
            {
                // An unknown tool name is a protocol error (-32602), not a tool result. Returning
                // here still disposes the timer through the using block.
                if (!IsKnownTool(name))
                {
                    Send(Error(id, -32602, "Unknown tool: " + name));
                    return;
                }

                result = Execute(name, args);
            }
            catch (Exception e)
            {
                // Only the exception type name is reported, so messages that may hold local paths
                // never reach the client.
                result = ToolError(new JsonObject()
                    .With("ok", false)
                    .With("error", "internal_error")
                    .With("detail", e.GetType().Name));
            }

            Send(Result(id, result));
            }
        }

        private JsonObject Execute(string name, JsonObject args)
        {
            switch (name)
            {
                case "garvavel_status":
                {
                    var heartbeat = _bridge.ReadHeartbeat() ?? new JsonObject();
                    // Status waits 8 seconds; scan waits 120 seconds and fix waits 300 seconds,
                    // matching how much work each does at the far end.
                    var response  = _bridge.Call("status", null, 8000);
                    var ok        = response["ok"];
                    // A missing or non-boolean "ok" counts as not live.
                    bool live     = ok is bool && (bool)ok;

                    // The heartbeat names files on the user's machine. Send only the
                    // fields we expose, and withhold the heartbeat entirely when we
                    // have none. When the bridge is not live the text is scrubbed.
                    var result = new JsonObject()
                        .With("live", live)
                        .With("heartbeat", heartbeat.Items.Count > 0 ? PublicHeartbeat(heartbeat) : null)
                        .With("status", live ? response["data"] : response);

                    // When the bridge is down, the whole response, bridge error included, goes
                    // through the same scrub used for tool errors.
                    return live ? ToolText(result) : ToolText(ErrorScrub.Clean(Json.Write(result, true)));
                }

                case "garvavel_scan_links":
                    return Unwrap(_bridge.Call("scan_links", null, 120000));

                case "garvavel_fix_text":
                {
                    List<string> paths;
                    string       bad;
                    if (!TryPaths(args, out paths, out bad))
                        return ToolError(new JsonObject().With("ok", false).With("error", "bad_path").With("detail", bad));

                    // An empty list means paths was omitted and asks the far end to fix every
                    // fixable link.
                    return Unwrap(_bridge.Call("fix_text", paths, 300000));
                }

                case "garvavel_license_status":
                    return Unwrap(_bridge.Call("license_status", null, 8000));

                case "garvavel_read_log":
                {
                    int n = 80;
                    var nLines = args["lines"] as JsonNumber;
                    int asked;
                    // A value that is not a number, or does not fit an int, keeps the default of
                    // 80 lines. For example, asking for 0 lines gives 1, and asking for 5000 gives
                    // 2000.
                    if (nLines != null && nLines.TryInt(out asked))
                        n = Math.Max(1, Math.Min(2000, asked));

                    return ToolText(_bridge.ReadLogTail(n));
                }

                case "garvavel_list_fixed":
                {
                    object state = _bridge.ReadState();
                    return state != null
                        ? ToolText(new JsonObject().With("ok", true).With("state", state))
                        : ToolError(new JsonObject().With("ok", false).With("error", "no_state")
                            .With("detail", "No Garvavel state file yet (nothing fixed yet, or it could not be read)."));
                }
            }
            // Reached only if a name passes IsKnownTool but has no case above; CallTool turns this
            // into an internal_error result.
            throw new InvalidOperationException(name);
        }

        // --- paths -----------------------------------------------------------
        // The paths a caller asks the server to overwrite, pulled out of the fix_text
        // arguments and validated here, at the edge, before anything is sent on.
        //
        // Deliberately nothing more. Whether the path is a Revit link at all is the
        // far end's call, and fix_text reports it per link in its result.

        /// <summary>
        /// Validates and collects the paths argument.
        /// </summary>
        public static bool TryPaths(JsonObject args, out List<string> paths, out string bad)
        {
            paths = new List<string>();
            bad   = "";

            // An absent key and an explicit null are treated the same way.
            if (!args.Has("paths") || args["paths"] == null)
                return true; // omitted: fix every fixable link

            // A single string is refused rather than treated as a one-item list.
            var given = args["paths"] as List<object>;
            if (given == null) { bad = "paths must be an array of strings"; return false; }

            foreach (var item in given)
            {
                // Refused here rather than quietly stripped: a caller that asked for
                // a path it cannot have should be told so, not silently handed another.
                // It is also what keeps control characters out of the request.
                string path = item as string;
                // '|' is refused together with control characters; a path is never trimmed, only
                // tested for being all blank.
                if (path == null || path.Trim().Length == 0 || path.IndexOf('|') >= 0 || HasControl(path))
                { bad = "paths holds an invalid path"; return false; }

                paths.Add(path);
            }
            return true;
        }

        private static bool HasControl(string s)
        {
            // this codebase writes for .NET Framework, where string.Contains(char) is .NET Core 2.1
            foreach (char c in s) if (c < ' ') return true;
            return false;
        }

        // --- result helpers ---------------------------------------------------

        private static JsonObject Unwrap(JsonObject resp)
        {
            // The bridge answers { "ok": bool, "data"?: ..., "error"?, "detail"? }.
            object ok = resp["ok"];
            // Anything other than ok: true is reported as a tool error, so its text is scrubbed.
            if (!(ok is bool) || !(bool)ok) return ToolError(resp);

            object data = resp["data"];
            // A successful reply with no data is returned whole.
            return ToolText(data ?? resp);
        }

        private static JsonObject ToolText(object v)  { return Content(v, false); }
        private static JsonObject ToolError(object v) { return Content(v, true);  }

        /// <summary>
        /// The heartbeat as handed to the client: only the fields needed to say
        /// what is running.
        /// </summary>
        public static JsonObject PublicHeartbeat(JsonObject hb)
        {
            var keep = new JsonObject();
            // This is an allow-list: any other heartbeat field, including file locations, is
            // dropped.
            foreach (string key in new[] { "protocol", "product", "version", "pid" })
                if (hb.Has(key)) keep[key] = hb[key];
            return keep;
        }

        private static JsonObject Content(object v, bool isError)
        {
            string text = v as string;
            if (text == null) text = Json.Write(v, true);
            // Only error text is scrubbed; successful results are passed through unchanged.
            if (isError) text = ErrorScrub.Clean(text);

            var tool = new JsonObject()
                .With("content", new List<object> { new JsonObject().With("type", "text").With("text", text) });
            // isError is set only on errors and is left out entirely on success.
            if (isError) tool["isError"] = true;
            return tool;
        }

        private static bool IsKnownTool(string name)
        {
            return Array.IndexOf(Names, name) >= 0;
        }

        // --- schema -----------------------------------------------------------

        private static JsonObject NoArgs()
        {
            return new JsonObject().With("type", "object").With("properties", new JsonObject());
        }

        private static List<object> ToolList()
        {
            return new List<object>
            {
                Tool(Names[0], "Garvavel status",
                    "Check whether Revit with the Garvavel add-in is reachable and whether a model is open. "
                    + "Use this first to confirm you can reach Revit before scanning or fixing.",
                    NoArgs(), readOnly: true),

                Tool(Names[1], "Scan DWG/DXF links",
                    "List every DWG/DXF link/import in the active Revit model with its status: source path, format, "
                    + "whether it is loaded/readable, whether Garvavel has already fixed it, and its status "
                    + "(fixed, broken_hebrew, clean, missing, unreadable or unchecked). "
                    + "Read-only. Returns { count, links: [...] }.",
                    NoArgs(), readOnly: true),

                Tool(Names[2], "Fix reversed Hebrew text",
                    "Repair reversed / gibberish Hebrew text in DWG/DXF links in the active model. "
                    + "Pass specific source paths, or omit \"paths\" to fix every fixable link. "
                    + "This MODIFIES the link files on disk (a timestamped backup of each original is kept, so it is reversible) "
                    + "and reloads the links in Revit. Confirm with the user before calling. "
                    + "Returns counts of fixed/failed/reloaded.",
                    new JsonObject().With("type", "object")
                        .With("properties", new JsonObject()
                            .With("paths", new JsonObject()
                                .With("type", "array")
                                .With("items", new JsonObject().With("type", "string"))
                                .With("description", "Absolute source paths to fix. Omit to fix all fixable links."))),
                    readOnly: false),

                Tool(Names[3], "Read Garvavel diagnostic log",
                    "Read the tail of the local Garvavel diagnostic log. Useful for explaining why a fix failed. "
                    + "Reads a local file directly and does not need Revit running.",
                    new JsonObject().With("type", "object")
                        .With("properties", new JsonObject()
                            .With("lines", new JsonObject().With("type", "integer").With("minimum", 1).With("maximum", 2000)
                                .With("description", "How many trailing lines to return (default 80)."))),
                    readOnly: true),

                Tool(Names[4], "List previously-fixed links",
                    "Read the Garvavel state cache listing links Garvavel has fixed, with their backup paths. "
                    + "Reads a local file directly and does not need Revit running.",
                    NoArgs(), readOnly: true),

                Tool(Names[5], "License status",
                    "Show the license state of every tool of the Garvavel add-in: licensed, trial with the uses left, or trial used up (with its purchase link, purchaseUrl); a tool that is not available yet is listed as coming, with no link. Read-only; changes nothing and counts no trial use.",
                    NoArgs(), readOnly: true)
            };
        }

        private static JsonObject Tool(string name, string title, string description,
                                       JsonObject schema, bool readOnly)
        {
            return new JsonObject()
                .With("name", name)
                .With("title", title)
                .With("description", description)
                .With("inputSchema", schema)
                .With("annotations", new JsonObject()
                    .With("readOnlyHint", readOnly)
                    .With("destructiveHint", false));
        }

        // --- JSON-RPC framing -------------------------------------------------

        private static JsonObject Result(object id, JsonObject result)
        {
            return new JsonObject().With("jsonrpc", "2.0").With("id", id).With("result", result);
        }

        private static JsonObject Error(object id, int code, string message)
        {
            return new JsonObject().With("jsonrpc", "2.0").With("id", id)
                .With("error", new JsonObject().With("code", code).With("message", message));
        }

        private void Send(JsonObject message)
        {
            string text = Json.Write(message, false);
            lock (_writeLock)
            {
                // The message and its newline are written and flushed under one lock, so each
                // message is one complete line on the wire.
                _out.Write(text);
                _out.Write('\n');
                _out.Flush();
            }
        }

    }
}
