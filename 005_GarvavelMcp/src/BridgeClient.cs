using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Garvavel.Mcp
{
    /// <summary>
    /// The far end of the add-in's file-queue bridge (McpBridge in the add-in, BridgeQueue in
    /// Core). The add-in watches %APPDATA%\Garvavel\mcp\requests for *.req files and answers each
    /// in responses\&lt;id&gt;.json; bridge.json says which Revit process owns the queue.
    /// </summary>
    public sealed class BridgeClient
    {
        /// <summary>The stamp source the bridge knows this server by (BridgeEnvelope.SourceNodeMcp).</summary>
        private const string Source = "garvavel-mcp";

        /// <summary>
        /// A gated tool is sent at most this often: the first send is answered approval_required
        /// while the card is up; the resend runs on the grant (or gets declined); a resend that
        /// waited out the card past the bridge's 60 s freshness window is stale and goes once more.
        /// </summary>
        private const int MaxSends = 3;

        private const int PollMs = 100;

        private readonly string _dataDir;
        private readonly string _mcpDir;

        public BridgeClient()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garvavel"))
        {
        }

        /// <summary>The data folder given (tests point it at a temporary folder).</summary>
        internal BridgeClient(string dataDir)
        {
            _dataDir = dataDir;
            _mcpDir  = Path.Combine(dataDir, "mcp");
        }

        /// <summary>The parsed bridge.json, or null when it is absent, unreadable or its process is gone.</summary>
        public JsonObject ReadHeartbeat()
        {
            try
            {
                string path = Path.Combine(_mcpDir, "bridge.json");
                if (!File.Exists(path)) return null;
                var hb = Json.Parse(File.ReadAllText(path, Encoding.UTF8)) as JsonObject;
                int pid;
                // A crashed Revit leaves its heartbeat behind, so the pid must still be running.
                if (hb == null || !(hb["pid"] is JsonNumber n) || !n.TryInt(out pid)) return null;
                using (var p = Process.GetProcessById(pid))
                    return p.HasExited ? null : hb;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Sends one tool request and waits for its answer. Never null: the bridge's reply
        /// { ok, data | error, detail }, or this client's own failure in the same shape.
        /// </summary>
        public JsonObject Call(string tool, List<string> paths, int timeoutMs)
        {
            var hb = ReadHeartbeat();
            if (hb == null)
                return Failure("bridge_unavailable", "Revit with the Garvavel add-in is not running.");

            string reqDir  = hb["requests"] as string ?? Path.Combine(_mcpDir, "requests");
            string respDir = hb["responses"] as string ?? Path.Combine(_mcpDir, "responses");
            string argsJson = paths == null ? "{}"
                : Json.Write(new JsonObject().With("paths", new List<object>(paths)), false);
            string argsHash = ArgsHash(tool, argsJson);

            var clock = Stopwatch.StartNew();
            JsonObject resp = null;
            for (int send = 0; send < MaxSends; send++)
            {
                resp = SendOnce(reqDir, respDir, tool, argsJson, argsHash, timeoutMs - (int)clock.ElapsedMilliseconds);
                // Same tool and argsJson (so the same hash the grant is filed under), new id, fresh ts.
                string code = resp["error"] as string;
                if (code != "approval_required" && code != "stale_request") break;
            }
            return resp;
        }

        private static JsonObject SendOnce(string reqDir, string respDir, string tool, string argsJson,
                                           string argsHash, int timeoutMs)
        {
            string id = "mcp-" + Guid.NewGuid().ToString("N");
            string envelope = Json.Write(new JsonObject()
                .With("v", 2)
                .With("id", id)
                .With("tool", tool)
                .With("source", Source)
                .With("ts", DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                .With("argsJson", argsJson)
                .With("argsHash", argsHash), false);

            string req = Path.Combine(reqDir, id + ".req");
            try
            {
                // Written whole under .tmp and renamed, so the watcher never sees a half-written .req.
                string tmp = Path.Combine(reqDir, id + ".tmp");
                File.WriteAllText(tmp, envelope, new UTF8Encoding(false));
                File.Move(tmp, req);
            }
            catch (Exception e)
            {
                return Failure("bridge_unavailable", "The request could not be written (" + e.GetType().Name + ").");
            }

            string resp = Path.Combine(respDir, id + ".json");
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < timeoutMs)
            {
                if (File.Exists(resp))
                {
                    try
                    {
                        string text = File.ReadAllText(resp, Encoding.UTF8);
                        // The bridge never deletes responses; the reader does.
                        try { File.Delete(resp); } catch (IOException) { }
                        return Json.Parse(text) as JsonObject
                            ?? Failure("bridge_bad_response", "The add-in's answer was not a JSON object.");
                    }
                    catch (IOException) { }
                    catch (JsonException) { return Failure("bridge_bad_response", "The add-in's answer was not valid JSON."); }
                }
                Thread.Sleep(PollMs);
            }

            // Not picked up in time: withdrawn, so it cannot run after the caller was told it timed out.
            try { if (File.Exists(req)) File.Delete(req); } catch (IOException) { }
            return Failure("bridge_timeout", "The add-in did not answer within " + (timeoutMs / 1000) + " s.");
        }

        /// <summary>Lowercase hex SHA-256 of UTF-8(tool + "\n" + argsJson), as BridgeEnvelope.ComputeArgsHash.</summary>
        private static string ArgsHash(string tool, string argsJson)
        {
            using (var sha = SHA256.Create())
            {
                var sb = new StringBuilder(64);
                foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(tool + "\n" + argsJson))) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private static JsonObject Failure(string code, string detail)
        {
            return new JsonObject().With("ok", false).With("error", code).With("detail", detail);
        }

        /// <summary>The last n lines of the add-in's diagnostic.log, or a no_log answer when there is none.</summary>
        public object ReadLogTail(int n)
        {
            string path = Path.Combine(_dataDir, "diagnostic.log");
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(fs, Encoding.UTF8))
                {
                    var lines = new Queue<string>();
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        lines.Enqueue(line);
                        if (lines.Count > n) lines.Dequeue();
                    }
                    return string.Join("\n", lines);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return Failure("no_log", "No Garvavel log file yet (or it could not be read).");
            }
        }

        /// <summary>
        /// The parsed state.json, or null when it is absent or unreadable. A link Restore Text put
        /// back from its backup ("restored":true) is no longer fixed and is left out.
        /// </summary>
        public object ReadState()
        {
            try
            {
                string path = Path.Combine(_dataDir, "state.json");
                if (!File.Exists(path)) return null;
                object state = Json.Parse(File.ReadAllText(path, Encoding.UTF8));
                if ((state as JsonObject)?["fixedLinks"] is JsonObject links)
                    links.Items.RemoveAll(kv => (kv.Value as JsonObject)?["restored"] is bool restored && restored);
                return state;
            }
            catch (Exception) { return null; }
        }
    }
}
