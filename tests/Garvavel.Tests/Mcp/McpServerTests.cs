/*
 * Drives McpServer over an in-memory reader and writer, with a BridgeClient pointed at a per-test
 * data folder. Where a live bridge is needed, FakeBridge answers request files through Core's
 * BridgeQueue on its own thread. Serve feeds JSON-RPC lines through HeldReader, which keeps the
 * input open until the expected replies have been written, then parses each output line. Tests
 * cover initialize and tools/list, status with and without a bridge, and the resend after
 * approval_required. They also cover path-argument checks and the JSON reader and writer round
 * trip.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Garvavel.Mcp;
using Xunit;

namespace Garvavel.Tests.Mcp
{
    /// <summary>solrivel-mcp serving MCP over a stream, with the bridge folder answered by Core's BridgeQueue.</summary>
    public class McpServerTests : IDisposable
    {
        /// <summary>
        /// FakeBridge builds its mcp folders under this path; tests without a bridge may never
        /// create it, so Dispose ignores IOException.
        /// </summary>
        private readonly string _data = Path.Combine(Path.GetTempPath(), "garvavel-mcp-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { try { Directory.Delete(_data, true); } catch (IOException) { } }

        /// <summary>
        /// Requests are the lines containing "id"; notifications have none and get no reply.
        /// </summary>
        private List<JsonObject> Serve(params string[] lines)
        {
            var output = new StringWriter();
            // Input stays open until every request has its reply, as a host keeps stdin open.
            int expected = lines.Count(l => l.Contains("\"id\""));
            new McpServer(output, new BridgeClient(_data)).Run(new HeldReader(lines, () =>
            {
                try { return output.ToString().Count(c => c == '\n') >= expected; } catch { return false; }
            }));
            // Each reply is written as one line; empty entries are dropped before each line is
            // parsed as an object.
            return output.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => (JsonObject)Json.Parse(l)).ToList();
        }

        private static string Call(int id, string tool, string args = "{}")
        {
            // The arguments text is spliced in raw, so callers must pass valid JSON.
            return "{\"jsonrpc\":\"2.0\",\"id\":" + id + ",\"method\":\"tools/call\",\"params\":{\"name\":\"" + tool + "\",\"arguments\":" + args + "}}";
        }

        private static string Text(JsonObject reply)
        {
            // Tool results carry their payload as text in the first content item; tests parse that
            // text again as JSON.
            var content = (List<object>)((JsonObject)reply["result"])["content"];
            return (string)((JsonObject)content[0])["text"];
        }

        [Fact]
        public void Serve_AnswersInitializeToolsListAndStatus_NotRunningWithoutBridge()
        {
            var replies = Serve(
                "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-03-26\"}}",
                "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}",
                "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}",
                Call(3, "garvavel_status"));

            // Only the three requests get replies.
            Assert.Equal(3, replies.Count);   // the notification gets no reply
            // Ids are compared through ToString, the way every numeric field is read in these
            // tests.
            var init = (JsonObject)replies.Single(r => r["id"].ToString() == "1")["result"];
            // The server is expected to echo the protocol version the client asked for.
            Assert.Equal("2025-03-26", init["protocolVersion"]);
            Assert.Equal("garvavel-mcp", ((JsonObject)init["serverInfo"])["name"]);

            var tools = (List<object>)((JsonObject)replies.Single(r => r["id"].ToString() == "2")["result"])["tools"];
            // The exact six tool names in this order.
            Assert.Equal(new[] { "garvavel_status", "garvavel_scan_links", "garvavel_fix_text", "garvavel_read_log",
                "garvavel_list_fixed", "garvavel_license_status" }, tools.Select(t => (string)((JsonObject)t)["name"]));

            var status = (JsonObject)Json.Parse(Text(replies.Single(r => r["id"].ToString() == "3")));
            // Without bridge.json the status reports not live, a null heartbeat, and the error
            // bridge_unavailable.
            Assert.Equal(false, status["live"]);
            Assert.Null(status["heartbeat"]);
            Assert.Equal("bridge_unavailable", ((JsonObject)status["status"])["error"]);
        }

        [Fact]
        public void Status_WithAnsweringBridge_IsLiveAndHidesHeartbeatPaths()
        {
            // Every request gets an ok status answer that echoes its envelope id.
            using (var bridge = new FakeBridge(_data, env => "{\"id\":\"" + env["id"] + "\",\"ok\":true,\"tool\":\"status\",\"data\":{\"product\":\"Garvavel\",\"hasActiveDocument\":false}}"))
            {
                var status = (JsonObject)Json.Parse(Text(Serve(Call(1, "garvavel_status")).Single()));

                Assert.Equal(true, status["live"]);
                Assert.Equal("Garvavel", ((JsonObject)status["status"])["product"]);
                var hb = (JsonObject)status["heartbeat"];
                // The heartbeat exposes pid and product from bridge.json but not the requests
                // folder path written there.
                Assert.True(hb.Has("pid") && hb.Has("product"));
                Assert.False(hb.Has("requests"));
                Assert.Equal("status", bridge.Seen.Single()["tool"]);
                // The client must delete each response file it reads, so the folder ends empty.
                Assert.Empty(Directory.GetFiles(bridge.Responses));   // the client deletes what it read
            }
        }

        [Fact]
        public void FixText_OnApprovalRequired_ResendsSameArgsWithNewIdAndHash()
        {
            // The bridge's gate answers approval_required first; the card (here: approve) grants the resend.
            using (var bridge = new FakeBridge(_data, env => "{\"id\":\"" + env["id"] + "\",\"ok\":true,\"tool\":\"fix_text\",\"data\":{\"fixed\":1}}"))
            {
                // The path holds Hebrew letters and JSON-escaped backslashes, so argsJson must
                // pass through unchanged.
                var reply = Serve(Call(1, "garvavel_fix_text", "{\"paths\":[\"C:\\\\links\\\\קומה.dwg\"]}")).Single();

                Assert.False(((JsonObject)reply["result"]).Has("isError"));
                Assert.Equal("1", ((JsonObject)Json.Parse(Text(reply)))["fixed"].ToString());

                var sent = bridge.Seen;
                // Two envelopes: the queue's gate answers the first with approval_required,
                // Approving grants it, and the client resends.
                Assert.Equal(2, sent.Count);
                Assert.NotEqual(sent[0]["id"], sent[1]["id"]);
                foreach (var env in sent)
                {
                    Assert.Equal("2", env["v"].ToString());
                    Assert.Equal("garvavel-mcp", env["source"]);
                    Assert.Equal("{\"paths\":[\"C:\\\\links\\\\קומה.dwg\"]}", env["argsJson"]);
                    // Lowercase hex SHA-256 of the bare tool name, a newline and the raw args
                    // text; the grant is keyed by this hash, so it must match on the resend.
                    Assert.Equal(Sha256Hex("fix_text\n" + env["argsJson"]), env["argsHash"]);
                    // Ids must be 1 to 64 letters, digits or hyphens.
                    Assert.Matches("^[A-Za-z0-9-]{1,64}$", (string)env["id"]);
                }
            }
        }

        [Theory]
        [InlineData("{\"paths\":\"C:\\\\a.dwg\"}")]          // a single string, not a list
        [InlineData("{\"paths\":[1]}")]
        [InlineData("{\"paths\":[\"   \"]}")]
        [InlineData("{\"paths\":[\"a.dwg|b.dwg\"]}")]
        [InlineData("{\"paths\":[\"a\\nb.dwg\"]}")]
        public void TryPaths_RefusesWhatCannotBeAPath(string args)
        {
            List<string> paths;
            string bad;
            // Each case must be refused with a non-empty reason: a string instead of a list, a
            // number, whitespace only, a '|', or a newline.
            Assert.False(McpServer.TryPaths((JsonObject)Json.Parse(args), out paths, out bad));
            Assert.NotEqual("", bad);
        }

        [Fact]
        public void TryPaths_OmittedOrNullMeansEveryLink()
        {
            List<string> paths;
            string bad;
            // Null or omitted paths succeed with an empty list, meaning every link.
            Assert.True(McpServer.TryPaths((JsonObject)Json.Parse("{\"paths\":null}"), out paths, out bad));
            Assert.Empty(paths);
            Assert.True(McpServer.TryPaths(new JsonObject(), out paths, out bad));
            Assert.Empty(paths);
        }

        [Fact]
        public void Json_RoundTripsNumbersVerbatimAndNonAsciiText()
        {
            // The text mixes an exponent form, a 24-digit integer, Hebrew, escaped quotes, a
            // backslash, a newline and a control character.
            const string text = "{\"id\":-0.50e+3,\"big\":123456789012345678901234,\"n\":7,\"s\":\"שלום \\\"q\\\" \\\\ \\n\\u0001\",\"a\":[true,null,{}]}";
            var parsed = (JsonObject)Json.Parse(text);

            Assert.Equal(text, Json.Write(parsed, false));
            Assert.Equal("שלום \"q\" \\ \n\u0001", parsed["s"]);
            Assert.Equal("\"\u00e9\u05d0\"", Json.Write(Json.Parse("\"\\u00e9\\u05D0\""), false));
            int v;
            // TryInt must fail for the 24-digit value and for -0.50e+3, though the latter equals
            // -500; only the plain 7 converts.
            Assert.False(((JsonNumber)parsed["big"]).TryInt(out v));
            Assert.False(((JsonNumber)parsed["id"]).TryInt(out v));
            Assert.True(((JsonNumber)parsed["n"]).TryInt(out v) && v == 7);
            // A trailing comma and text after the value must both be rejected.
            Assert.Throws<JsonException>(() => Json.Parse("{\"a\":1,}"));
            Assert.Throws<JsonException>(() => Json.Parse("{} x"));
        }

        private static string Sha256Hex(string s)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
        }

        /// <summary>Gives the lines, then ends the input only once <c>done</c> holds (30 s at most).</summary>
        private sealed class HeldReader : TextReader
        {
            /// <summary>
            /// Queued lines are handed out first; after that, each call polls done every 20 ms for
            /// up to 30 s and then returns null to end the input.
            /// </summary>
            private readonly Queue<string> _lines;
            private readonly Func<bool> _done;
            public HeldReader(IEnumerable<string> lines, Func<bool> done) { _lines = new Queue<string>(lines); _done = done; }
            /// <summary>
            /// Only ReadLine is overridden, so the server must read its input line by line.
            /// </summary>
            public override string ReadLine()
            {
                if (_lines.Count > 0) return _lines.Dequeue();
                var until = DateTime.UtcNow.AddSeconds(30);
                while (!_done() && DateTime.UtcNow < until) Thread.Sleep(20);
                return null;
            }
        }

        /// <summary>
        /// Plays the add-in's side of the queue: writes bridge.json for this process, answers each
        /// .req with a response written under .tmp and moved in, and deletes the request.
        /// </summary>
        private sealed class FakeBridge : IDisposable
        {
            private readonly CancellationTokenSource _stop = new CancellationTokenSource();
            private readonly Task _loop;
            private readonly List<JsonObject> _seen = new List<JsonObject>();
            public readonly string Responses;

            public FakeBridge(string data, Func<JsonObject, string> answer)
            {
                // Layout: mcp/requests, mcp/responses and bridge.json, which names these folders
                // and the pid of the running test process.
                string mcp = Path.Combine(data, "mcp"), requests = Path.Combine(mcp, "requests");
                Responses = Path.Combine(mcp, "responses");
                Directory.CreateDirectory(requests);
                Directory.CreateDirectory(Responses);
                File.WriteAllText(Path.Combine(mcp, "bridge.json"), Json.Write(new JsonObject()
                    .With("protocol", 1).With("product", "Garvavel").With("version", "0.6.1")
                    .With("pid", Process.GetCurrentProcess().Id)
                    .With("requests", requests).With("responses", Responses), false));

                // A fresh ledger and rate limiter per bridge keep grants from leaking between
                // tests.
                var queue = new Garvavel.Core.Mcp.BridgeQueue(requests, Responses, new Garvavel.Core.Mcp.ApprovalLedger(), new Garvavel.Core.Mcp.RateLimiter());
                _loop = Task.Factory.StartNew(() =>
                {
                    while (!_stop.IsCancellationRequested)
                    {
                        // The envelope is parsed and recorded before ProcessFile deletes the
                        // request file.
                        foreach (string req in Directory.GetFiles(requests, "*.req"))
                        {
                            var env = (JsonObject)Json.Parse(File.ReadAllText(req, Encoding.UTF8));
                            lock (_seen) _seen.Add(env);
                            // The answer runs only if the queue calls Execute, so a request held
                            // at the approval gate produces no tool answer.
                            queue.ProcessFile(req, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), new Approving(queue.Ledger, () => answer(env)));
                        }
                        Thread.Sleep(20);
                    }
                }, TaskCreationOptions.LongRunning);   // its own thread: a busy pool must not starve the bridge
            }

            /// <summary>The add-in's executor: runs the tool, and approves every card at once.</summary>
            private sealed class Approving : Garvavel.Core.Mcp.IBridgeExecutor
            {
                /// <summary>
                /// Passes nothing before approval; RequestApproval grants the request's source and
                /// hash at once, so the next envelope with the same hash clears the gate.
                /// </summary>
                private readonly Garvavel.Core.Mcp.ApprovalLedger _ledger;
                private readonly Func<string> _run;
                public Approving(Garvavel.Core.Mcp.ApprovalLedger ledger, Func<string> run) { _ledger = ledger; _run = run; }
                public string Execute(Garvavel.Core.Mcp.BridgeRequest request) => _run();
                public string RefuseBeforeApproval(Garvavel.Core.Mcp.BridgeRequest request) => null;
                public void RequestApproval(Garvavel.Core.Mcp.BridgeRequest request)
                    => _ledger.Grant(request.Source, request.ArgsHash, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            }

            /// <summary>
            /// The loop thread adds entries, so readers get a copy taken under the same lock.
            /// </summary>
            public List<JsonObject> Seen { get { lock (_seen) return _seen.ToList(); } }

            public void Dispose()
            {
                // The loop checks the token only between scans, so it stops after its current
                // pass; the wait is bounded at 2 s.
                _stop.Cancel();
                _loop.Wait(2000);
            }
        }
    }
}
