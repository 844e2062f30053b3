/*
 * Handles one file-based request from end to end: it reads the request file, parses it, passes it
 * through the gate, then refuses it, asks for approval or runs it through an IBridgeExecutor, and
 * writes a JSON response named after the request id into the response directory. The request file
 * is deleted whether or not processing throws, and failures to write the response or the log are
 * swallowed. The approval card and the trial shortfall card are raised only after the response
 * file has been written. DrainExisting runs the same path over every *.req file already in the
 * request directory.
 */
using System;
using System.Linq;

namespace Garvavel.Core.Mcp {
    public sealed class BridgeQueue
    {
        public BridgeQueue(string requestDir, string responseDir, ApprovalLedger ledger, RateLimiter limiter)
        {
            RequestDir = requestDir;
            ResponseDir = responseDir;
            Ledger = ledger;
            Limiter = limiter;
        }

        public string RequestDir { get; }
        public string ResponseDir { get; }
        public ApprovalLedger Ledger { get; }
        public RateLimiter Limiter { get; }
        public Action<string> Log;

        public QueueOutcome ProcessFile(string reqPath, long now, IBridgeExecutor executor)
        {
            string text = null;
            DateTime? fileTime = null;

            // Up to three reads, 50 ms apart, while the file is locked or access is denied; a file
            // that has vanished returns null at once, and a null after three failures leaves the
            // file in place.
            for (int attempt = 0; attempt < 3 && text == null; attempt++)
            {
                try
                {
                    if (!System.IO.File.Exists(reqPath)) return null;
                    fileTime = System.IO.File.GetLastWriteTimeUtc(reqPath);
                    text = System.IO.File.ReadAllText(reqPath, System.Text.Encoding.UTF8);
                }
                catch (System.IO.IOException) { System.Threading.Thread.Sleep(50); }
                catch (UnauthorizedAccessException) { System.Threading.Thread.Sleep(50); }
            }
            if (text == null) return null;

            BridgeRequest req = BridgeRequestParser.Parse(text, reqPath, fileTime);
            // Starts as a malformed refusal so the log line and the outcome still hold a decision
            // if Decide throws.
            GateDecision decision = GateDecision.Refuse(BridgeTools.CodeMalformed);
            BridgeTrialPlan shortfall = null;
            string response;
            try
            {
                decision = BridgeGate.Decide(req, now, Ledger, Limiter);
                if (decision.Kind == GateKind.Refuse)
                {
                    response = Error(req.Id, decision.Code);
                }
                else if (decision.Kind == GateKind.NeedApproval)
                {
                    // Refusal order for a request that needs approval: the executor's own
                    // pre-approval refusal first, then a trial shortfall, and only then the
                    // approval_required error that triggers the approval card further down.
                    response = executor.RefuseBeforeApproval(req);
                    if (response == null) response = TrialShortfall(req, executor, out shortfall);
                    if (response == null) response = Error(req.Id, "approval_required");
                }
                else
                {
                    // Passing the gate still needs a known canonical tool; an unknown one is
                    // recorded as a refusal, so the returned outcome reflects it.
                    if (!BridgeTools.IsKnown(req.Tool))
                    {
                        decision = GateDecision.Refuse(BridgeTools.CodeUnknownTool);
                        response = Error(req.Id, BridgeTools.CodeUnknownTool);
                    }
                    else
                    {
                        // For RunApproved the shortfall plan is discarded (out _), so no shortfall
                        // card is shown and the refusal text alone becomes the response.
                        if (decision.Kind == GateKind.RunApproved)
                        {
                            // Checked before any engine/DlA/network step.
                            string fast = TrialShortfall(req, executor, out _);
                            if (fast != null) { response = fast; }
                            else response = executor.Execute(req);
                        }
                        else response = executor.Execute(req);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception's type name goes into the response, not its message.
                response = Error(req.Id, "internal_error", ex.GetType().Name);
            }
            finally
            {
                // Deleting in finally removes the request even after an internal error, so a later
                // drain does not pick up the same file again.
                try { if (System.IO.File.Exists(reqPath)) System.IO.File.Delete(reqPath); } catch { }
            }

            try { WriteAtomic(System.IO.Path.Combine(ResponseDir, req.Id + ".json"), response); } catch { }
            try
            {
                Log?.Invoke("decision=" + (decision == null ? null : decision.ToString()) + " tool=" + Safe(req.Tool)
                    + " envelope=" + (req.HasEnvelope ? "v2" : "none"));
            }
            catch { }

            // The card is requested only when the final response really is approval_required, not
            // when an earlier refusal replaced it; if showing the card throws, the ledger records
            // a decline for this source and args hash.
            if (decision.Kind == GateKind.NeedApproval && response.Contains("\"approval_required\""))
            {
                try { executor.RequestApproval(req); }
                catch (Exception ex)
                {
                    Ledger.Decline(req.Source, req.ArgsHash);
                    Log?.Invoke("approval card failed: " + ex.GetType().Name);
                }
            }
            else if (shortfall != null && executor is IBridgeTrialPlanner planner)
            {
                try { planner.ShowShortfall(req, shortfall); }
                catch (Exception ex) { Log?.Invoke("shortfall card failed: " + ex.GetType().Name); }
            }
            return new QueueOutcome(req, decision, response);
        }

        /// <summary>
        /// Returns a refusal JSON only when the executor can plan trials, the tool is not a read
        /// tool, and ShortfallRefusal produces text; plan stays set only in that case, so the
        /// caller shows a card only for a real shortfall.
        /// </summary>
        static string TrialShortfall(BridgeRequest req, IBridgeExecutor executor, out BridgeTrialPlan plan)
        {
            plan = null;
            if (!(executor is IBridgeTrialPlanner planner) || BridgeTools.IsRead(req.Tool)) return null;
            plan = planner.PlanTrial(req);
            string response = BridgeCardText.ShortfallRefusal(req, plan);
            if (response == null) plan = null;
            return response;
        }

        public int DrainExisting(long now, IBridgeExecutor executor)
        {
            int n = 0;
            try
            {
                if (!System.IO.Directory.Exists(RequestDir)) return 0;
                foreach (string path in System.IO.Directory.GetFiles(RequestDir, "*.req"))
                    if (ProcessFile(path, now, executor) != null) n++;
            }
            catch { }
            return n;
        }

        /// <summary>
        /// Log-safe tool name: at most 40 characters, with every character other than a letter,
        /// digit or underscore turned into an underscore; null gives an empty string.
        /// </summary>
        static string Safe(string s)
        {
            var sb = new System.Text.StringBuilder();
            string t = s ?? "";
            for (int i = 0; i < t.Length && sb.Length < 40; i++)
            {
                char c = t[i];
                sb.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '_');
            }
            return sb.ToString();
        }

        // -------- encoding + atomic write --------

        public static string Error(string id, string code, string detail = null)
        {
            var sb = new System.Text.StringBuilder();
            // Builds {"id":…,"ok":false,"error":…} by hand, escaping each value, with detail
            // appended only when it is given.
            sb.Append("{\"id\":\"").Append(Esc(id)).Append("\",\"ok\":false,\"error\":\"").Append(Esc(code)).Append('"');
            if (detail != null) sb.Append(",\"detail\":\"").Append(Esc(detail)).Append('"');
            return sb.Append('}').ToString();
        }

        public static string Esc(string s)
        {
            // s.Length is read before the loop, so a null argument throws here.
            var sb = new System.Text.StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        // Trailing newline is intentionally not emitted.
        static readonly System.Text.UTF8Encoding Utf8NoBom = new System.Text.UTF8Encoding(false);
        /// <summary>
        /// Writes the full content to path.tmp first, overwriting any stale temporary file, and
        /// only then deletes the old target and moves the temporary file into its place, so the
        /// response file appears only once its content is complete.
        /// </summary>
        public static void WriteAtomic(string path, string content)
        {
            string dir = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
            string tmp = path + ".tmp";
            System.IO.File.WriteAllText(tmp, content, Utf8NoBom);
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            System.IO.File.Move(tmp, path);
        }
    }
}
