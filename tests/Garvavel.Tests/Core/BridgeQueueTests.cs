/*
 * Tests the file-based tool queue. A v2 JSON request is written to the request folder, and
 * ProcessFile decides it against the ApprovalLedger and RateLimiter at a given time. It then runs
 * the request through the recording executor, asks for approval or refuses it, writes a response
 * named after the request id, and removes the request file. Read tools run at once. fix_text runs
 * only after a grant for the same source and args hash, and each grant is used up by one run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Garvavel.Core.Mcp;
using Garvavel.Core.Solrivel;
using Xunit;

namespace Garvavel.Tests.Core
{
    public class BridgeQueueTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "garvavel-bridge-" + Guid.NewGuid().ToString("N"));
        private readonly BridgeQueue _queue;
        private readonly Executor _exec = new Executor();
        /// <summary>
        /// Taken once, so every request's ts and the time given to ProcessFile are measured from
        /// the same instant and an age offset is exact.
        /// </summary>
        private readonly long _now = BridgeGate.NowUnix();

        public BridgeQueueTests()
        {
            _queue = new BridgeQueue(Path.Combine(_dir, "requests"), Path.Combine(_dir, "responses"), new ApprovalLedger(), new RateLimiter());
            Directory.CreateDirectory(_queue.RequestDir);
        }

        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        /// <summary>
        /// Records the tool names it ran and the ids it was asked to approve; RefuseBeforeApproval
        /// returns null for every request.
        /// </summary>
        private sealed class Executor : IBridgeExecutor
        {
            public readonly List<string> Ran = new List<string>();
            public readonly List<string> Asked = new List<string>();
            public string Execute(BridgeRequest r) { Ran.Add(r.Tool); return "{\"id\":\"" + r.Id + "\",\"ok\":true}"; }
            public string RefuseBeforeApproval(BridgeRequest r) => null;
            public void RequestApproval(BridgeRequest r) => Asked.Add(r.Id);
        }

        private QueueOutcome Send(string id, string tool, string argsJson, long ts, string hash = null, string source = "garvavel-mcp")
        {
            // By default the hash is computed from the same tool and args, so the request matches;
            // a passed hash replaces it to force a mismatch.
            hash = hash ?? BridgeEnvelope.ComputeArgsHash(tool, argsJson);
            string req = "{\"v\":2,\"id\":\"" + id + "\",\"tool\":\"" + tool + "\",\"source\":\"" + source + "\",\"ts\":" + ts
                + ",\"argsJson\":\"" + BridgeQueue.Esc(argsJson) + "\",\"argsHash\":\"" + hash + "\"}";
            string path = Path.Combine(_queue.RequestDir, id + ".req");
            File.WriteAllText(path, req);
            QueueOutcome o = _queue.ProcessFile(path, _now, _exec);
            // Every outcome, refusal included, must consume the request file.
            Assert.False(File.Exists(path));
            return o;
        }

        private string Response(string id) => File.ReadAllText(Path.Combine(_queue.ResponseDir, id + ".json"));

        [Fact]
        public void A_read_tool_runs_at_once()
        {
            QueueOutcome o = Send("r1", "status", "{}", _now);

            Assert.Equal(GateKind.RunRead, o.Decision.Kind);
            Assert.Equal(new[] { BridgeTools.Status }, _exec.Ran);
            Assert.Contains("\"ok\":true", Response("r1"));
        }

        [Fact]
        public void Fix_text_needs_approval_and_a_grant_runs_it_once()
        {
            const string args = "{\"paths\":[\"C:\\\\a.dwg\"]}";
            QueueOutcome first = Send("f1", "fix_text", args, _now);

            Assert.Equal(GateKind.NeedApproval, first.Decision.Kind);
            Assert.Contains("\"approval_required\"", Response("f1"));
            Assert.Equal(new[] { "f1" }, _exec.Asked);
            Assert.Empty(_exec.Ran);

            // The card's "approve" lands in the ledger; the client sends the same tool and args again.
            _queue.Ledger.Grant("garvavel-mcp", BridgeEnvelope.ComputeArgsHash("fix_text", args), _now);
            // A new request id with the same tool and args matches the grant, because the grant is
            // keyed by source and args hash, not by request id.
            Assert.Equal(GateKind.RunApproved, Send("f2", "fix_text", args, _now).Decision.Kind);
            Assert.Equal(new[] { BridgeTools.FixText }, _exec.Ran);

            // The grant was single-use: a replay asks again.
            Assert.Equal(GateKind.NeedApproval, Send("f3", "fix_text", args, _now).Decision.Kind);
            // The replay f3 did not run; only f2 did.
            Assert.Single(_exec.Ran);
        }

        /// <summary>
        /// Rows: a ts 61 seconds in the past is stale, "00ff" does not match the computed hash, and
        /// an unknown source is refused. Each also writes its code as the response's error.
        /// </summary>
        [Theory]
        [InlineData(-61, null, "garvavel-mcp", "stale_request")]
        [InlineData(0, "00ff", "garvavel-mcp", "bad_hash")]
        [InlineData(0, null, "someone-else", "unknown_source")]
        public void A_bad_request_is_refused_and_nothing_runs(int age, string hash, string source, string code)
        {
            QueueOutcome o = Send("x1", "status", "{}", _now + age, hash, source);

            Assert.Equal(GateKind.Refuse, o.Decision.Kind);
            Assert.Equal(code, o.Decision.Code);
            Assert.Contains("\"error\":\"" + code + "\"", Response("x1"));
            Assert.Empty(_exec.Ran);
        }
    }
}
