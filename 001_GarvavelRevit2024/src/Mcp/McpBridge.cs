/*
 * Runs a file-based request queue for the MCP server inside Revit. Request files (*.req) are
 * picked up by a FileSystemWatcher and a start-up scan, pushed onto a thread-safe pending queue,
 * and handed to the UI thread by raising an ExternalEvent. Execute then drains that queue through
 * BridgeQueue, which calls back into the nested Executor to refuse, approve, plan trials and
 * dispatch each tool. Start and Stop are serialized by one lock, and that lock is shared with a
 * five-second retry timer that keeps trying to take queue ownership from another instance.
 * Responses and the bridge.json heartbeat are hand-built JSON strings, escaped by Escape and
 * written as UTF-8 without a BOM.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Garvavel.Core.Dwg;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.I18n;
using Garvavel.Core.Licensing;
using Garvavel.Core.Mcp;
using Garvavel.Core.State;
using Garvavel.Revit2024.Commands;
using Garvavel.Revit2024.Dwg;
using Garvavel.Revit2024.Licensing;
using Garvavel.Revit2024.Solrivel;

namespace Garvavel.Revit2024.Mcp
{
    /// <summary>
    /// File-queue endpoint for the MCP server, serialized onto the UI thread.
    /// </summary>
    public sealed class McpBridge : IExternalEventHandler
    {
        /// <summary>
        /// Wire protocol number, written into both the heartbeat and the status reply.
        /// </summary>
        public const int Protocol = 1;

        /// <summary>
        /// Root of the queue under the data folder; the ownership lock and bridge.json live here,
        /// next to the two subfolders.
        /// </summary>
        private readonly string _baseDir;
        private readonly string _reqDir;
        private readonly string _respDir;

        /// <summary>
        /// Created once, either in Prepare or lazily during a start, and then reused; Enqueue can
        /// only wake the UI thread once this exists.
        /// </summary>
        private ExternalEvent _event;
        private FileSystemWatcher _watcher;
        private BridgeOwnership _ownership;
        private BridgeQueue _queue;
        private BridgeOwnershipRetry _retry;
        private Timer _retryTimer;
        /// <summary>
        /// Written from watcher and start-up threads and drained only by Execute on the UI thread,
        /// so it must stay a concurrent queue.
        /// </summary>
        private readonly ConcurrentQueue<string> _pending = new ConcurrentQueue<string>();
        /// <summary>
        /// One ledger for the bridge's lifetime, shared by the queue and by every per-pass
        /// Executor, so approvals carry over between Execute calls.
        /// </summary>
        private readonly ApprovalLedger _ledger = new ApprovalLedger();
        private readonly RateLimiter _limiter = new RateLimiter();
        /// <summary>
        /// Guards every change to the watcher, ownership, retry and timer fields, whether the
        /// caller is Start, Stop or the timer thread.
        /// </summary>
        private readonly object _lifeLock = new object();
        /// <summary>
        /// Lets each start-failure message be logged only once per key until a successful start
        /// resets it.
        /// </summary>
        private readonly BridgeLogOnce _logOnce = new BridgeLogOnce();

        public McpBridge()
        {
            // Every path is derived from the data folder at construction, so a later change to
            // that folder does not move a running bridge.
            _baseDir = Path.Combine(GarvavelConfig.DataDir(), "mcp");
            _reqDir = Path.Combine(_baseDir, "requests");
            _respDir = Path.Combine(_baseDir, "responses");
        }

        /// <summary>A stable name that distinguishes Garvavel's event from others.</summary>
        public string GetName()
        {
            return "Garvavel MCP Bridge";
        }

        /// <summary>
        /// Creates the external event, which must happen inside an API context.
        /// </summary>
        public void Prepare()
        {
            // Creating the event is kept idempotent, and a failure here is only logged; StartCore
            // tries to create the event again before it takes ownership.
            try { if (_event == null) _event = ExternalEvent.Create(this); }
            catch (Exception ex) { GarvavelLog.Exception("mcp.prepare", ex); LicDiag.Err("mcp_bridge", "prepare", DiagReason.McpBridgeFault, ex); }
            // Runs even when the event could not be created.
            ProvisionUserMcpCopy();
        }

        public void Start()
        {
            lock (_lifeLock) { StartCore(); }
        }

        private BridgeStartResult StartCore()
        {
            // A live watcher means the bridge is already running, so repeated Start calls and
            // retry ticks do nothing.
            if (_watcher != null) return BridgeStartResult.Started;
            var result = BridgeStartResult.Failed;
            try
            {
                Directory.CreateDirectory(_reqDir);
                Directory.CreateDirectory(_respDir);
                // The four delegates passed in are event creation, ownership acquisition, the
                // failure cleanup, and activation of the queue and watcher.
                result = BridgeStartMachine.Run(
                    () =>
                    {
                        // Returns false when no event can be made, and the start result then
                        // depends on BridgeStartMachine.
                        if (_event != null) return true;
                        try { _event = ExternalEvent.Create(this); }
                        catch (Exception ex)
                        {
                            GarvavelLog.Exception("mcp.event", ex);
                            LicDiag.Err("mcp_bridge", "event", DiagReason.McpBridgeFault, ex);
                        }
                        return _event != null;
                    },
                    () =>
                    {
                        // An ownership handle that still owns the queue is kept. A stale handle is
                        // disposed before a fresh TryAcquire, and a handle that does not own the
                        // queue is disposed at once, so no unowned handle stays in the field.
                        if (_ownership != null && _ownership.Owns) return true;
                        _ownership?.Dispose();
                        _ownership = BridgeOwnership.TryAcquire(_baseDir);
                        if (_ownership.Owns) return true;
                        _ownership.Dispose();
                        _ownership = null;
                        return false;
                    },
                    ReleaseAfterFailedStart,
                    () =>
                    {
                        // The queue object is built once and kept through stop and restart, so its
                        // internal state survives a takeover.
                        if (_queue == null)
                            _queue = new BridgeQueue(_reqDir, _respDir, _ledger, _limiter)
                            {
                                Log = (line) => GarvavelLog.Write("mcp.bridge", line)
                            };
                        // The heartbeat is written before the watcher starts, so bridge.json is
                        // already in place when requests begin to be accepted.
                        WriteHeartbeat();
                        _watcher = new FileSystemWatcher(_reqDir, "*.req")
                        {
                            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                            EnableRaisingEvents = true
                        };
                        _watcher.Created += OnRequestFile;
                        // Renames are enqueued as well, which covers writers that create a file
                        // under another name and then rename it to *.req.
                        _watcher.Renamed += (s, e) => Enqueue(e.FullPath);
                        // Requests already sitting in the folder were written while no watcher was
                        // running, so they are queued by hand.
                        foreach (var f in Directory.GetFiles(_reqDir, "*.req"))
                            Enqueue(f);
                    });
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("mcp.start", ex);
                LicDiag.Err("mcp_bridge", "start", DiagReason.McpBridgeFault, ex);
                // Any exception falls back to the same cleanup as a refused start, so a
                // half-started bridge keeps no lock or heartbeat.
                ReleaseAfterFailedStart();
                result = BridgeStartResult.Failed;
            }
            // Only Started stops the retry timer and clears the log-once keys. Every other result
            // logs its reason at most once and arms the five-second retry.
            switch (result)
            {
                case BridgeStartResult.Started:
                    DisarmOwnershipRetry();
                    _logOnce.Reset();
                    GarvavelLog.Write("mcp", "bridge started; requests=" + _reqDir);
                    // Runs on each successful start, including a takeover done by the retry timer.
                    BridgeApprovalCard.WarmLicenseOnce();
                    break;
                case BridgeStartResult.NotOwner:
                    if (_logOnce.ShouldLog("not_owner"))
                        GarvavelLog.Write("mcp.bridge", "another instance owns the queue");
                    ArmOwnershipRetry();
                    break;
                case BridgeStartResult.Unavailable:
                    if (_logOnce.ShouldLog("no_event"))
                        GarvavelLog.Write("mcp.bridge", "no external event yet (not in an API context); the lock was not taken");
                    ArmOwnershipRetry();
                    break;
                default:
                    if (_logOnce.ShouldLog("start_failed"))
                        GarvavelLog.Write("mcp.bridge", "start failed; the lock was released");
                    ArmOwnershipRetry();
                    break;
            }
            return result;
        }

        // A failed start leaves no trace: the watcher, ownership handle and heartbeat are released.
        private void ReleaseAfterFailedStart()
        {
            try
            {
                if (_watcher != null)
                {
                    _watcher.EnableRaisingEvents = false;
                    _watcher.Dispose();
                    _watcher = null;
                }
            }
            catch { }
            try { _ownership?.Dispose(); } catch { }
            _ownership = null;
            RemoveOwnHeartbeat();
        }

        /// <summary>
        /// Deletes bridge.json only when it contains this process's pid followed by a comma, as
        /// WriteHeartbeat writes it. For pid 42 the search text is "pid":42, which does not match
        /// "pid":4242, so another instance's heartbeat is left alone.
        /// </summary>
        private void RemoveOwnHeartbeat()
        {
            try
            {
                string hb = Path.Combine(_baseDir, "bridge.json");
                string mine = "\"pid\":" + System.Diagnostics.Process.GetCurrentProcess().Id + ",";
                if (File.Exists(hb) && File.ReadAllText(hb).Contains(mine)) File.Delete(hb);
            }
            catch (Exception ex) { GarvavelLog.Exception("mcp.heartbeat.remove", ex); }
        }

        public void Stop()
        {
            // StopCore under the same lock as start and the retry tick, so a tick cannot restart
            // the bridge halfway through a stop.
            lock (_lifeLock) { StopCore(); }
        }

        // Retries ownership every five seconds so the bridge takes over the queue once the owner
        // closes. The timer fires on a threadpool thread, so StartCore runs under _lifeLock
        // against a concurrent Stop.
        private void ArmOwnershipRetry()
        {
            try
            {
                // The retry object is created once. Its three delegates are the clock, the live
                // config switch that turns the bridge on or off, and an attempt that succeeds only
                // when StartCore returns Started.
                if (_retry == null)
                {
                    _retry = new BridgeOwnershipRetry(
                        () => DateTime.UtcNow,
                        () => GarvavelConfig.Load().McpBridgeEnabled,
                        () =>
                        {
                            var r = StartCore();
                            if (r == BridgeStartResult.Started)
                                GarvavelLog.Write("mcp.bridge", "took over the queue (the owner closed)");
                            return r == BridgeStartResult.Started;
                        });
                }
                _retry.Arm();
                // A timer that already exists is kept, so arming again after each failed attempt
                // does not stack more timers.
                if (_retryTimer == null)
                    _retryTimer = new Timer(_ => OnRetryTick(), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
            }
            catch (Exception ex) { GarvavelLog.Exception("mcp.retry.arm", ex); }
        }

        private void DisarmOwnershipRetry()
        {
            try
            {
                _retry?.Cancel();
                // The field is set to null before the timer is disposed, so a later Arm always
                // creates a fresh timer.
                var t = _retryTimer;
                _retryTimer = null;
                t?.Dispose();
            }
            catch (Exception ex) { GarvavelLog.Exception("mcp.retry.disarm", ex); }
        }

        private void OnRetryTick()
        {
            try
            {
                RetryOutcome outcome;
                // A missing retry object is treated as Stop, so a tick that arrives after the
                // timer was disarmed ends quietly.
                lock (_lifeLock) { outcome = _retry?.Tick() ?? RetryOutcome.Stop; }
                if (outcome == RetryOutcome.Stopped || outcome == RetryOutcome.GaveUp || outcome == RetryOutcome.Stop)
                {
                    lock (_lifeLock)
                    {
                        // Tick may call StartCore, and a NotOwner or failed start calls Arm again.
                        // The timer is therefore torn down only if the retry is not armed once
                        // more, which keeps a freshly re-armed retry alive.
                        if (_retry == null || !_retry.Armed) DisarmOwnershipRetry();
                    }
                }
            }
            catch (Exception ex) { GarvavelLog.Exception("mcp.retry", ex); }
        }

        private void StopCore()
        {
            // Disarming first keeps the timer from starting the bridge again once it has been
            // stopped.
            DisarmOwnershipRetry();
            try
            {
                if (_watcher != null)
                {
                    _watcher.EnableRaisingEvents = false;
                    _watcher.Dispose();
                    _watcher = null;
                }
                // Unlike RemoveOwnHeartbeat, a failure here goes to the stop diagnostics, and the
                // ownership handle below is then not disposed.
                string hb = Path.Combine(_baseDir, "bridge.json");
                // Remove only OUR heartbeat: a non-owner instance must not delete the owner's.
                string mine = "\"pid\":" + System.Diagnostics.Process.GetCurrentProcess().Id + ",";
                if (File.Exists(hb) && File.ReadAllText(hb).Contains(mine)) File.Delete(hb);
                _ownership?.Dispose();
                _ownership = null;
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("mcp.stop", ex);
                LicDiag.Err("mcp_bridge", "stop", DiagReason.McpBridgeStopFault, ex);
            }
        }

        /// <summary>
        /// Created events share Enqueue with renames and the start-up scan.
        /// </summary>
        private void OnRequestFile(object sender, FileSystemEventArgs e)
        {
            Enqueue(e.FullPath);
        }

        private void Enqueue(string path)
        {
            // The path is queued before Raise. One Execute pass drains every pending path, so a
            // single raised event can cover several files.
            _pending.Enqueue(path);
            try { _event?.Raise(); }
            catch (Exception ex) { GarvavelLog.Exception("mcp.raise", ex); LicDiag.Err("mcp_bridge", "enqueue", DiagReason.McpEventRaiseFault, ex); }
        }

        /// <summary>Entry point on the UI thread (IExternalEventHandler).</summary>
        public void Execute(UIApplication app)
        {
            // The queue is read once per pass. While no queue has been built, dequeued paths are
            // dropped without their files being touched.
            var q = _queue;
            var exec = new Executor(app, _ledger);
            while (_pending.TryDequeue(out var path))
            {
                if (path == null) continue;
                try
                {
                    if (q == null) continue;
                    // A file that is gone by now, for example one handled already through a second
                    // event for the same path, is only recorded.
                    if (!File.Exists(path))
                    {
                        LicDiag.Err("mcp_bridge", "execute", DiagReason.McpBridgeMissingData);
                        continue;
                    }
                    // A null reply from ProcessFile is recorded as a denied bucket; the queue
                    // itself decides what is written back.
                    if (q.ProcessFile(path, BridgeGate.NowUnix(), exec) == null)
                        LicDiag.Err("mcp_bridge", "execute", DiagReason.McpBucketDenied);
                }
                catch (Exception ex)
                {
                    GarvavelLog.Exception("mcp.execute", ex);
                    LicDiag.Err("mcp_bridge", "execute", DiagReason.McpBridgeInternal, ex);
                    // A request that threw is deleted, so the start-up scan does not pick it up
                    // again on the next start.
                    try { if (File.Exists(path)) File.Delete(path); } catch { }
                }
            }
        }

        // ------------------------------------------------------------- //
        //  Dispatch + tools
        // ------------------------------------------------------------- //

        /// <summary>
        /// Counts the files a request touches, by kind, for the approval card.
        /// </summary>
        private static void CountFiles(UIApplication app, BridgeRequest req, out int dwg, out int other)
        {
            // An export always counts as one other file and never resolves link paths, so the
            // count for the card does not depend on the open model.
            dwg = 0;
            other = 0;
            if (req.Tool == "garvavel_export_view")
            {
                other = 1; // the export folder itself, even when no project is open
                return;
            }
            BridgeCardText.CountByKind(ResolvePaths(app, req), out dwg, out other);
        }

        /// <summary>The real selection a fix would touch.</summary>
        private static List<string> ResolvePaths(UIApplication app, BridgeRequest req)
        {
            // Paths given in the request are used as they are; an empty list falls back to the
            // default fix selection of the active document, which may itself be null.
            return req.Paths.Count > 0
                ? req.Paths
                : DefaultFixSelection.Paths(app.ActiveUIDocument?.Document);
        }

        private static string Dispatch(UIApplication app, BridgeRequest req)
        {
            // Each reply is a complete JSON string carrying the request id. A name that is not
            // listed gets ok:false with the code unknown_tool.
            switch (req.Tool)
            {
                case "garvavel_status":
                    return StatusJson(app, req.Id);
                case "garvavel_scan_links":
                    return ScanLinksJson(app, req.Id);
                case "garvavel_license_status":
                    return BridgeLicenseStatus.Json(req.Id);
                case "garvavel_fix_text":
                    // The origin scope covers only the fix run and is disposed as soon as
                    // FixTextJson returns.
                    using (BridgeLicenseStatus.OriginScope(req.Source))
                        return FixTextJson(app, req);
                case "garvavel_export_view":
                    return ExportViewJson(app, req);
                default:
                    LicDiag.Err("mcp_bridge", "dispatch", DiagReason.McpBadCaller);
                    return ErrorJson(req.Id, "unknown_tool", "Unknown tool.");
            }
        }

        private static string StatusJson(UIApplication app, string id)
        {
            UIDocument uiDoc = app.ActiveUIDocument;
            // A missing UI document and a UI document without a document are both reported as
            // hasActiveDocument false.
            bool hasDoc = uiDoc?.Document != null;

            var sb = new StringBuilder();
            sb.Append('{');
            Field(sb, "id", id); sb.Append(',');
            sb.Append("\"ok\":true,");
            sb.Append("\"tool\":\"status\",");
            sb.Append("\"data\":{");
            Field(sb, "product", "Garvavel"); sb.Append(',');
            Field(sb, "version", "0.6.1"); sb.Append(',');
            sb.Append("\"protocol\":").Append(Protocol).Append(',');
            sb.Append("\"hasActiveDocument\":").Append(hasDoc ? "true" : "false");
            if (hasDoc) { sb.Append(','); Field(sb, "documentTitle", SafeTitle(uiDoc.Document)); }
            // The Revit year and the engine flag come from guarded helpers, so a failure there
            // still leaves a valid status reply.
            sb.Append(',').Append(BridgeWire.StatusFields(SafeRevitYear(app), SafeEngineDeployed()));
            if (hasDoc)
            {
                string model = SafeModelFields(uiDoc.Document);
                // Model fields are appended only when not empty, so a failed identity lookup
                // leaves out the fields without leaving a stray comma behind.
                if (model.Length > 0) sb.Append(',').Append(model);
            }
            sb.Append("}}");
            return sb.ToString();
        }

        /// <summary>Model identity, so a connector can tell it is reading the model it just wrote.</summary>
        private static string SafeModelFields(Document doc)
        {
            try
            {
                // Any failure in the identity, the key or the formatting gives an empty string,
                // and StatusJson then skips the model fields.
                var id = Solrivel.SolrivelSnapshotExtractor.IdentityOf(doc);
                var key = Core.Snapshot.SnapshotKey.For(id);
                return BridgeWire.ModelFields(key, id.Kind == "cloud");
            }
            catch { return ""; }
        }

        // Diagnostic fields the add-in already knows. Each failure degrades to an empty value, never an error.
        private static string SafeRevitYear(UIApplication app)
        {
            // A null version number is turned into an empty string, just as a thrown error is.
            try { return app.Application.VersionNumber ?? ""; } catch { return ""; }
        }

        private static bool SafeEngineDeployed()
        {
            try { return Core.Licensing.TrialCost.EngineDeployed(BridgeApprovalCard.AddinDir()); }
            catch { return false; }
        }

        private static string ScanLinksJson(UIApplication app, string id)
        {
            Document doc = app.ActiveUIDocument?.Document;
            if (doc == null) return ErrorJson(id, "no_active_document", "No active Revit document.");

            // The scan, state cache and backup discovery are built fresh on each call, so every
            // reply reflects the current disk state.
            IReadOnlyList<DwgScanResult> links = new DwgLinkScanner(new RevitDwgLinkProvider(doc)).Scan();
            GarvavelStateCache cache = new GarvavelStateCache();
            BackupDiscoveryService backups = new BackupDiscoveryService();

            var sb = new StringBuilder();
            sb.Append('{');
            Field(sb, "id", id);
            sb.Append(',');
            sb.Append("\"ok\":true,\"tool\":\"scan_links\",\"data\":{\"count\":").Append(links.Count).Append(",\"links\":[");
            // The first flag puts commas only between link objects, so an empty scan yields
            // "count":0 and an empty links array.
            bool first = true;
            foreach (DwgScanResult r in links)
            {
                if (!first) sb.Append(',');
                first = false;
                // The fixed flag and the status string are worked out separately from the same
                // cache and backups.
                bool fixed_ = FixStatusEvaluator.IsCurrentlyFixed(r.Link.SourcePath, cache, backups);
                string status = BridgeLinkStatus.Of(r, cache, backups);
                sb.Append('{');
                sb.Append("\"elementId\":").Append(r.Link.ElementId).Append(',');
                Field(sb, "name", r.Link.Name); sb.Append(',');
                Field(sb, "sourcePath", r.Link.SourcePath); sb.Append(',');
                Field(sb, "kind", r.Link.Kind.ToString()); sb.Append(',');
                Field(sb, "format", r.Format.ToString()); sb.Append(',');
                sb.Append("\"isLoaded\":").Append(r.Link.IsLoaded ? "true" : "false").Append(',');
                sb.Append("\"sourceExists\":").Append(r.SourceExists ? "true" : "false").Append(',');
                sb.Append("\"readable\":").Append(r.IsReadable ? "true" : "false").Append(',');
                sb.Append("\"fixed\":").Append(fixed_ ? "true" : "false").Append(',');
                sb.Append(BridgeWire.LinkStatusField(status));
                sb.Append('}');
            }
            sb.Append("]}}");
            return sb.ToString();
        }

        // Runs the fix silently, with no window opened here.
        private static string FixTextJson(UIApplication app, BridgeRequest req)
        {
            UIDocument uiDoc = app.ActiveUIDocument;
            Document doc = uiDoc?.Document;
            // Checks run in order: document, then paths, then license. A request with no links is
            // refused before any license check or trial use.
            if (uiDoc == null || doc == null)
                return ErrorJson(req.Id, "no_active_document", "No active Revit document.");

            List<string> paths = ResolvePaths(app, req);
            if (paths.Count == 0)
                return ErrorJson(req.Id, "no_links", "No fixable DWG/DXF links found.");

            // The preflight is done once, and its outcome is passed on to both SilentRun and the
            // used-count calculation.
            GateOutcome preflight = LicenseGuard.EnsureSilently("mcp.fix_text");
            if (!SilentGate.MayRun(preflight))
            {
                LicDiag.Err("mcp_bridge", "fix", DiagReason.McpTrialCapDenied);
                return ErrorJson(req.Id, "license", BridgeLicenseText.RunRefusal(preflight, L.T("license.silent.blocked")));
            }

            FixOutcome outcome = null;
            // Trial uses are read before and after the run, and Consumed combines that difference
            // with the counted flag and fix counts to report the uses charged.
            int before = PeekUses();
            SilentRunResult guarded = SilentRun.Execute(
                preflight,
                () => { outcome = FixGibberishCommand.RunSilently(uiDoc, paths); return outcome.FixedCount; },
                () => LicenseGuard.CommitTrialUse("mcp.fix_text"));

            int used = BridgeLinkStatus.Consumed(preflight, before, PeekUses(),
                guarded.Counted, outcome.FixedCount, paths.Count);

            // The first unfixed file is looked up only when some file failed; otherwise the field
            // is empty.
            string firstFile = outcome.FailCount > 0 ? FirstUnfixedFile(paths) : "";
            var sb = new StringBuilder();
            sb.Append('{');
            Field(sb, "id", req.Id);
            sb.Append(',');
            sb.Append("\"ok\":true,\"tool\":\"fix_text\",\"data\":{");
            sb.Append("\"requested\":").Append(paths.Count).Append(',');
            sb.Append("\"fixed\":").Append(outcome.FixedCount).Append(',');
            sb.Append("\"failed\":").Append(outcome.FailCount).Append(',');
            sb.Append("\"reloaded\":").Append(outcome.ReloadOk).Append(',');
            sb.Append("\"entitiesReversed\":").Append(outcome.EntitiesReversed).Append(',');
            sb.Append("\"backupSaved\":").Append(outcome.AnyBackupSaved ? "true" : "false").Append(',');
            sb.Append("\"clean\":").Append(outcome.IsClean ? "true" : "false").Append(',');
            sb.Append(BridgeWire.FixFields(firstFile, used));
            sb.Append("}}");
            return sb.ToString();
        }

        private static int PeekUses()
        {
            // A negative reading is clamped to 0, and an exception also gives 0, so the before and
            // after values are never negative.
            try { return Math.Max(0, TrialStore.Peek()); }
            catch (Exception) { return 0; }
        }

        private static string FirstUnfixedFile(List<string> paths)
        {
            try
            {
                GarvavelStateCache cache = new GarvavelStateCache();
                BackupDiscoveryService backups = new BackupDiscoveryService();
                // Takes the first path that is not fixed now and returns only its file name, or an
                // empty string when every path is fixed or the check throws.
                string bad = paths.FirstOrDefault(p =>
                    !FixStatusEvaluator.IsCurrentlyFixed(p, cache, backups));
                return bad == null ? "" : BridgeWire.FileNameOnly(bad);
            }
            catch (Exception) { return ""; }
        }

        private static string ExportViewJson(UIApplication app, BridgeRequest req)
        {
            UIDocument uiDoc = app.ActiveUIDocument;
            Document doc = uiDoc?.Document;
            if (uiDoc == null || doc == null)
                return ErrorJson(req.Id, "no_active_document", "No active Revit document.");

            string dataDir = GarvavelConfig.DataDir();
            // Only the first path is a candidate target; with no paths, TryResolve gets null and
            // decides for itself.
            string requested = req.Paths.Count > 0 ? req.Paths[0] : null;
            bool resolved = BridgeExportTarget.TryResolve(dataDir, requested, out string target, out string targetError);
            // More than one path is refused as bad_path even when the first one resolved.
            if (req.Paths.Count > 1)
            {
                resolved = false;
                targetError = "bad_path";
            }
            if (!resolved)
            {
                LicDiag.Err("mcp_bridge", "export", DiagReason.McpExportPathRejected);
                return ErrorJson(req.Id, targetError, "The export file must be a name inside the export folder.");
            }

            string outDir = Path.GetDirectoryName(target);
            // The folder is created only after the first check has put the target inside the data
            // folder.
            Directory.CreateDirectory(outDir);

            // Re-resolve after creating the folder: a symlink planted there would make Revit
            // write outside it.
            if (!BridgeExportTarget.TryResolve(dataDir, target, out target, out targetError))
            {
                LicDiag.Err("mcp_bridge", "export", DiagReason.McpExportPathRejected);
                return ErrorJson(req.Id, targetError, "The export file must be a name inside the export folder.");
            }

            // The default size is 6000. A Px that does not parse makes TryParse set 0, which is
            // clamped to 512; "20000" becomes 15000, and "800" stays 800.
            int pixelSize = 6000;
            if (!string.IsNullOrEmpty(req.Px))
                int.TryParse(req.Px, NumberStyles.Integer, CultureInfo.InvariantCulture, out pixelSize);
            if (pixelSize < 512) pixelSize = 512;
            else if (pixelSize > 15000) pixelSize = 15000;

            // The window starts one second before the export, so files stamped just before the
            // call by the file system's time granularity are still counted.
            DateTime t0 = DateTime.UtcNow.AddSeconds(-1);
            var options = new ImageExportOptions
            {
                ExportRange = ExportRange.CurrentView,
                FilePath = target,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
                ZoomType = ZoomFitType.FitToPage,
                PixelSize = pixelSize
            };
            doc.ExportImage(options);

            // Every PNG in the target folder written since t0 is reported, newest first, because
            // the export picks the final file names itself.
            List<string> produced = Directory.GetFiles(outDir, "*.png")
                .Where(f => File.GetLastWriteTimeUtc(f) >= t0)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .ToList();

            var sb = new StringBuilder();
            sb.Append('{');
            Field(sb, "id", req.Id);
            sb.Append(',');
            sb.Append("\"ok\":true,\"tool\":\"export_view\",\"data\":{");
            Field(sb, "activeView", SafeViewName(uiDoc));
            sb.Append(',');
            sb.Append("\"pixelSize\":").Append(pixelSize).Append(',');
            sb.Append("\"files\":[");
            for (int i = 0; i < produced.Count; i++)
            {
                if (i > 0) sb.Append(',');
                // Full paths are escaped like any other string value.
                sb.Append('"').Append(Escape(produced[i])).Append('"');
            }
            sb.Append("]}}");
            return sb.ToString();
        }

        private static string SafeViewName(UIDocument uiDoc)
        {
            // A missing active view or a thrown error gives an empty view name.
            try { return uiDoc.ActiveView?.Name ?? ""; }
            catch { return ""; }
        }

        // ------------------------------------------------------------- //
        //  Wire format (BOM-free UTF-8, lowercase-hex \u escapes)
        // ------------------------------------------------------------- //

        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        private void WriteHeartbeat()
        {
            try
            {
                // The pid is followed by a comma here, and both heartbeat removers rely on that
                // comma to match only their own pid.
                var sb = new StringBuilder();
                sb.Append('{');
                sb.Append("\"protocol\":").Append(Protocol).Append(',');
                Field(sb, "product", "Garvavel"); sb.Append(',');
                Field(sb, "version", "0.6.1"); sb.Append(',');
                sb.Append("\"pid\":").Append(System.Diagnostics.Process.GetCurrentProcess().Id).Append(',');
                Field(sb, "requests", _reqDir); sb.Append(',');
                Field(sb, "responses", _respDir);
                sb.Append('}');
                // Written through a temporary file, so a reader does not see a half-written
                // heartbeat.
                WriteAtomic(Path.Combine(_baseDir, "bridge.json"), sb.ToString());
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("mcp.heartbeat", ex);
                LicDiag.Err("mcp_bridge", "heartbeat", DiagReason.McpHeartbeatFault, ex);
            }
        }

        /// <summary>
        /// Every failure reply has this same shape: id, ok:false, a short code and readable detail.
        /// </summary>
        private static string ErrorJson(string id, string code, string detail)
        {
            var sb = new StringBuilder();
            sb.Append('{');
            Field(sb, "id", id); sb.Append(',');
            sb.Append("\"ok\":false,");
            Field(sb, "error", code); sb.Append(',');
            Field(sb, "detail", detail);
            sb.Append('}');
            return sb.ToString();
        }

        private static void Field(StringBuilder sb, string key, string value)
        {
            sb.Append('"').Append(key).Append("\":");
            // A null value becomes a JSON null, so Escape is never handed null from here.
            if (value == null) sb.Append("null");
            else sb.Append('"').Append(Escape(value)).Append('"');
        }

        private static string Escape(string s)
        {
            var sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\u0008"); break;
                    case '\f': sb.Append("\\u000c"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        private static void WriteAtomic(string path, string content)
        {
            // The content goes to path.tmp first, and the old file is removed before the move
            // because File.Move does not overwrite an existing target.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, content, Utf8NoBom);
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        private static string SafeTitle(Document doc)
        {
            // A thrown error gives an empty title, and the status reply still has documentTitle.
            try { return SolrivelRevitOps.ModelNameOf(doc); }
            catch { return ""; }
        }

        internal static string SolrivelMcpMachineDir()
        {
            // The per-machine install folder under Program Files, used as the source for the
            // per-user copy.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Garvavel", "bin");
        }

        // A background task: the copy is file I/O and would stall the UI thread. A failed check
        // is logged, never fatal.
        private static void ProvisionUserMcpCopy()
        {
            try
            {
                string machineDir = SolrivelMcpMachineDir();
                Task.Run(() =>
                {
                    // Only results other than Current and NoSource are logged, so the usual
                    // up-to-date case and the case with nothing installed stay quiet.
                    var outcome = SolrivelMcpProvisioner.EnsureUserCopy(machineDir);
                    if (outcome != SolrivelMcpProvisioner.Outcome.Current
                        && outcome != SolrivelMcpProvisioner.Outcome.NoSource)
                        GarvavelLog.Write("mcp.provision", outcome.ToString());
                });
            }
            catch (Exception ex) { GarvavelLog.Exception("mcp.provision", ex); }
        }

        /// <summary>Queue-side executor: runs the tools and raises the approval card.</summary>
        private sealed class Executor : IBridgeExecutor, IBridgeTrialPlanner
        {
            /// <summary>
            /// A new Executor is built for each Execute pass and bound to that pass's
            /// UIApplication; only the ledger is shared across passes.
            /// </summary>
            private readonly UIApplication _app;
            private readonly ApprovalLedger _ledger;

            public Executor(UIApplication app, ApprovalLedger ledger)
            {
                _app = app;
                _ledger = ledger;
            }

            public string Execute(BridgeRequest req)
            {
                // Tool dispatch is shared with the static handlers above, so the queue and the
                // bridge produce identical replies.
                return Dispatch(_app, req);
            }

            /// <summary>
            /// Refuses before approval, so no one is asked about something that cannot
            /// happen - with no open document, or an export that cannot leave its folder.
            /// </summary>
            public string RefuseBeforeApproval(BridgeRequest req)
            {
                // The document check comes first, then the export-target check, then the approval
                // card's own check. The result is null only when no check refuses.
                if (_app.ActiveUIDocument?.Document == null)
                    return ErrorJson(req.Id, "no_active_document", "No active Revit document.");
                return BridgeExportTarget.RefusalBeforeCard(req, GarvavelConfig.DataDir())
                       ?? BridgeApprovalCard.RefusalBeforeCard(req);
            }

            public void RequestApproval(BridgeRequest req)
            {
                // Files are counted with the same path resolution the fix will use, so the card
                // shows the selection that would really be touched.
                CountFiles(_app, req, out int dwgCount, out int otherCount);
                BridgeApprovalCard.Ask(
                    _app.MainWindowHandle, req, dwgCount, otherCount, _ledger,
                    () => BridgeGate.NowUnix());
            }

            public BridgeTrialPlan PlanTrial(BridgeRequest req)
            {
                // Only the text fix plans a trial; every other tool gets null.
                if (req.Tool != "garvavel_fix_text") return null;
                CountFiles(_app, req, out int dwgCount, out int otherCount);
                return BridgeApprovalCard.Plan(dwgCount, otherCount);
            }

            public void ShowShortfall(BridgeRequest req, BridgeTrialPlan plan)
            {
                // The shortfall message is parented to the Revit main window, just like the
                // approval card.
                BridgeApprovalCard.ShowShortfall(_app.MainWindowHandle, req, plan);
            }
        }
    }
}
