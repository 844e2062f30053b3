/*
 * Connects Revit to an MCP client through a folder of request files. Request files (*.req) are
 * found by a FileSystemWatcher or a startup sweep, and their paths are queued. An ExternalEvent is
 * then raised so Execute drains the queue on Revit's main thread, passing each file to a
 * BridgeQueue together with an Executor that dispatches tools. Only a process holding
 * BridgeOwnership serves the queue; otherwise a retry on a five-second timer keeps calling
 * StartCore. Start, Stop and each retry tick serialize on one lock, and a bridge.json heartbeat
 * carrying the process id advertises the owner.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.Dwg;
using Garvavel.Core.I18n;
using Garvavel.Core.Licensing;
using Garvavel.Core.Mcp;
using Garvavel.Core.State;
using Garvavel.Core.Snapshot;
using Garvavel.Revit2024.Bridge;
using Garvavel.Revit2024.Commands;
using Garvavel.Revit2024.Dwg;
using Garvavel.Revit2024.Licensing;
using Garvavel.Revit2024.Solrivel;

namespace Garvavel.Revit2024.Mcp
{
    /// <summary>
    /// The Revit half of the MCP bridge. Prepare must run on the main thread.
    /// The ExternalEvent is created there.
    /// </summary>
    public sealed class McpBridge : IExternalEventHandler
    {
        /// <summary>
        /// Written both into the status reply's data and into bridge.json, so a client can read the
        /// protocol number from either place.
        /// </summary>
        public const int Protocol = 1;

        /// <summary>
        /// All three folders derive from GarvavelConfig.DataDir() once, in the constructor. The
        /// requests and responses folders are re-created on every start attempt, and bridge.json
        /// sits directly in _baseDir.
        /// </summary>
        private readonly string _baseDir;
        private readonly string _reqDir;
        private readonly string _respDir;
        /// <summary>
        /// Filled from watcher threads, the startup sweep and Enqueue, and drained on the main
        /// thread by Execute. The concurrent queue is what lets both sides use it without taking
        /// _lifeLock.
        /// </summary>
        private readonly ConcurrentQueue<string> _pending = new ConcurrentQueue<string>();
        /// <summary>
        /// One ledger for the bridge's lifetime, shared by the BridgeQueue and by every Executor
        /// and approval card built in Execute.
        /// </summary>
        private readonly ApprovalLedger _ledger = new ApprovalLedger();
        private readonly RateLimiter _limiter = new RateLimiter();
        /// <summary>
        /// Guards the lifecycle fields (_watcher, _ownership, _queue, _retry, _retryTimer) across
        /// Start, Stop and timer-thread retry ticks.
        /// </summary>
        private readonly object _lifeLock = new object();
        /// <summary>
        /// No byte-order mark, so bridge.json starts directly with '{'.
        /// </summary>
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        /// <summary>
        /// Suppresses repeated log lines for the same failure reason across retries. It is reset
        /// after a successful start so later failures are logged again.
        /// </summary>
        private readonly BridgeLogOnce _logOnce = new BridgeLogOnce();
        /// <summary>
        /// Created by Prepare or by StartCore's ensureEvent. While it is null, Enqueue still queues
        /// paths but raises nothing, so they wait in _pending until a later raise.
        /// </summary>
        private ExternalEvent _event;
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Non-null only while it actually owns the queue; every non-owning handle is disposed and
        /// cleared.
        /// </summary>
        private BridgeOwnership _ownership;
        /// <summary>
        /// Built lazily on the first successful start and kept afterwards, so a restart reuses the
        /// same queue object with the same ledger and limiter.
        /// </summary>
        private BridgeQueue _queue;
        /// <summary>
        /// Built once and re-armed on each failed start. _retryTimer drives its ticks and is null
        /// whenever no retry is scheduled.
        /// </summary>
        private BridgeOwnershipRetry _retry;
        private Timer _retryTimer;

        public McpBridge()
        {
            // Only the paths are computed here; nothing touches the disk until Start.
            _baseDir = Path.Combine(GarvavelConfig.DataDir(), "mcp");
            _reqDir  = Path.Combine(_baseDir, "requests");
            _respDir = Path.Combine(_baseDir, "responses");
        }

        // -- IExternalEventHandler ---------------------------------------

        public string GetName() { return "Garvavel MCP Bridge"; }

        /// <summary>Call from the ribbon's own update context (main thread).</summary>
        public void Prepare()
        {
            // If creation throws, _event stays null and StartCore's ensureEvent tries again on a
            // later attempt.
            try
            {
                if (_event == null) _event = ExternalEvent.Create(this);
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("mcp.prepare", ex);
                LicDiag.Err("mcp_bridge", "prepare", DiagReason.unknown, ex);
            }

            // Startup maintenance: re-check the user's working copy once, in the
            // background, off the main thread, so the ribbon is never delayed.
            ProvisionUserMcpCopy();
        }

        /// <summary>Start watching the request file. Idempotent. Call anytime.</summary>
        public void Start() { lock (_lifeLock) StartCore(); }

        // One attempt at owning the queue. Returns why it could not, so the caller
        // logs once per distinct reason instead of every retry.
        private BridgeStartResult StartCore()
        {
            // An existing watcher is only set by a successful start, so a repeated Start returns
            // at once without re-acquiring or re-sweeping.
            if (_watcher != null) return BridgeStartResult.Started;
            // Stays StartFailed unless the start machine returns a result; the catch below also
            // forces it back to StartFailed.
            var result = BridgeStartResult.StartFailed;
            try
            {
                // Created before anything else so the watcher has a folder to watch and the
                // startup sweep has one to list.
                Directory.CreateDirectory(_reqDir);
                Directory.CreateDirectory(_respDir);

                // BridgeStartMachine.Run receives the four steps as callbacks: ensure the event,
                // take the lock, release it, start the watcher. The result it returns drives the
                // switch below.
                result = BridgeStartMachine.Run(
                    ensureEvent: () =>
                    {
                        // Returns true only if an event exists once this step finishes, whether it
                        // was already there or created now.
                        if (_event != null) return true;
                        try { _event = ExternalEvent.Create(this); }
                        catch (Exception ex2)
                        {
                            GarvavelLog.Exception("mcp.event", ex2);
                            LicDiag.Err("mcp_bridge", "event", DiagReason.unknown, ex2);
                        }
                        return _event != null;
                    },
                    acquire: () =>
                    {
                        // A handle that still owns is kept. A stale one is disposed before trying
                        // again, so at most one handle is ever held.
                        if (_ownership != null && _ownership.Owns) return true;
                        if (_ownership != null) { _ownership.Dispose(); _ownership = null; }
                        // TryAcquire returns an object either way; Owns says whether the lock was
                        // actually obtained.
                        _ownership = BridgeOwnership.TryAcquire(_baseDir);
                        if (_ownership.Owns) return true;
                        _ownership.Dispose(); _ownership = null;
                        return false;
                    },
                    release: ReleaseAfterFailedStart,
                    startWatcher: () =>
                    {
                        // Created only once; later restarts keep the existing queue and its log
                        // sink.
                        if (_queue == null)
                            _queue = new BridgeQueue(_reqDir, _respDir, _ledger, _limiter) { Log = line => GarvavelLog.Write("mcp.bridge", line) };
                        // The heartbeat is written only on this path, inside the start sequence,
                        // so bridge.json names this process only when it is starting as the owner.
                        WriteHeartbeat();
                        // Only *.req names are watched. FileName covers creates and renames, and
                        // LastWrite covers rewrites.
                        _watcher = new FileSystemWatcher(_reqDir, "*.req")
                        {
                            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                            EnableRaisingEvents = true,
                        };
                        // Created and Renamed both enqueue. A client that writes under another
                        // name and renames to .req raises Renamed, not Created. The same file may
                        // therefore be queued twice.
                        _watcher.Created += OnRequestFile;
                        _watcher.Renamed += (s, e) => Enqueue(e.FullPath);
                        // Sweep up anything already waiting at startup.
                        foreach (var f in Directory.GetFiles(_reqDir, "*.req")) Enqueue(f);
                    });
            }
            catch (Exception ex)
            {
                // Any throw from directory creation or a callback tears down what was set up,
                // including our heartbeat. The result is then forced to StartFailed so a retry is
                // armed.
                GarvavelLog.Exception("mcp.start", ex);
                LicDiag.Err("mcp_bridge", "start", DiagReason.unknown, ex);
                ReleaseAfterFailedStart();
                result = BridgeStartResult.StartFailed;
            }

            // Started stops any retry. Every other result arms or re-arms the retry, logging each
            // reason at most once until the next success.
            switch (result)
            {
                case BridgeStartResult.Started:
                    // Owned (fresh, or we took it over when the owner closed): there is nothing to retry any more.
                    DisarmOwnershipRetry();
                    // Clears the once-per-reason memory, so a later loss of ownership is logged
                    // again.
                    _logOnce.Reset();
                    GarvavelLog.Write("mcp", "bridge started; requests=" + _reqDir);
                    // Warm the license window up in the background, once.
                    BridgeApprovalCard.WarmLicenseOnce();
                    break;
                case BridgeStartResult.NotOwner:
                    // Another instance owns the queue. Keep retrying, so the queue is taken over once that owner is gone.
                    if (_logOnce.ShouldLog("not_owner")) GarvavelLog.Write("mcp.bridge", "another instance owns the queue");
                    ArmOwnershipRetry(); break;
                // The event could not be created yet. Retrying gives ensureEvent another chance
                // once an API context is available.
                case BridgeStartResult.NoEvent:
                    if (_logOnce.ShouldLog("no_event")) GarvavelLog.Write("mcp.bridge", "no external event yet (not in an API context); the lock was not taken");
                    ArmOwnershipRetry(); break;
                // Covers StartFailed and any other result the machine may return.
                default:
                    if (_logOnce.ShouldLog("start_failed")) GarvavelLog.Write("mcp.bridge", "start failed; the lock was released");
                    ArmOwnershipRetry(); break;
            }
            // The retry's tryStart uses this to decide whether the takeover succeeded.
            return result;
        }

        // Undo the work a failed start already did, so a later attempt starts clean
        // instead of finding a watcher pointed at a directory we never got the lock on.
        private void ReleaseAfterFailedStart()
        {
            // Each step has its own try, so a failing dispose does not stop the ownership release
            // or heartbeat removal. _ownership is cleared regardless.
            try { if (_watcher != null) { _watcher.EnableRaisingEvents = false; _watcher.Dispose(); _watcher = null; } } catch { }
            try { if (_ownership != null) _ownership.Dispose(); } catch { }
            _ownership = null;
            // Our heartbeat may already name this process: remove it rather than
            // leaving a stale bridge.json an AI client would read as a live bridge.
            RemoveOwnHeartbeat();
        }

        /// <summary>
        /// Deletes bridge.json only if it names this process, so another instance's live heartbeat
        /// is never removed.
        /// </summary>
        private void RemoveOwnHeartbeat()
        {
            try
            {
                var hb = Path.Combine(_baseDir, "bridge.json");
                // The trailing comma matches how WriteHeartbeat writes the pid. For pid 12 the
                // marker is "pid":12, which does not match a file holding "pid":123, because 3,
                // not a comma, follows 12 there.
                string pidMarker = "\"pid\":" + Process.GetCurrentProcess().Id + ",";
                if (File.Exists(hb) && File.ReadAllText(hb).Contains(pidMarker)) File.Delete(hb);
            }
            catch (Exception ex) { GarvavelLog.Exception("mcp.heartbeat.remove", ex); }
        }

        /// <summary>
        /// Takes the same lock as Start and the retry tick, so a stop cannot interleave with a
        /// takeover attempt.
        /// </summary>
        public void Stop() { lock (_lifeLock) StopCore(); }

        // Wait for the owning instance to go away. The owner may close without
        // removing the lock file (killed, crashed), so nothing on its side would
        // ever trigger this process to try again.
        //
        // The watcher is deliberately NOT set up at all while we do not own, so
        // nothing is watching a queue directory we never took the lock on.
        private void ArmOwnershipRetry()
        {
            // Called from StartCore, which already runs under _lifeLock, whether from Start or
            // from a retry tick.
            try
            {
                // Built on first use only. stillEnabled reloads the config on each check, so
                // turning the bridge off in settings is seen by the retry. tryStart calls
                // StartCore while OnRetryTick holds _lifeLock.
                if (_retry == null)
                {
                    _retry = new BridgeOwnershipRetry(
                        nowUtc: () => DateTime.UtcNow,
                        stillEnabled: () => GarvavelConfig.Load(null).McpBridgeEnabled,
                        tryStart: () =>
                        {
                            var r = StartCore();
                            if (r == BridgeStartResult.Started)
                                GarvavelLog.Write("mcp.bridge", "took over the queue (the owner closed)");
                            return r == BridgeStartResult.Started;
                        });
                }
                _retry.Arm();
                // Created only when none exists, so re-arming from a failed takeover keeps the
                // running timer. It first fires after five seconds, then every five seconds, on a
                // thread-pool thread.
                if (_retryTimer == null)
                    _retryTimer = new Timer(_ => OnRetryTick(), null,
                        TimeSpan.FromSeconds(5),
                        TimeSpan.FromSeconds(5));
            }
            catch (Exception ex) { GarvavelLog.Exception("mcp.retry.arm", ex); }
        }

        /// <summary>
        /// Cancels the retry but keeps the object for a later re-arm. The timer is disposed and the
        /// field cleared, so the next arm creates a fresh timer.
        /// </summary>
        private void DisarmOwnershipRetry()
        {
            try
            {
                if (_retry != null) _retry.Cancel();
                // The field is cleared before disposing, so ArmOwnershipRetry sees null and will
                // create a new timer.
                var t = _retryTimer;
                _retryTimer = null;
                if (t != null) t.Dispose();
            }
            catch (Exception ex) { GarvavelLog.Exception("mcp.retry.disarm", ex); }
        }

        /// <summary>
        /// Runs on a timer thread. The tick itself, which may call StartCore, happens under
        /// _lifeLock.
        /// </summary>
        private void OnRetryTick()
        {
            try
            {
                RetryOutcome outcome;
                // With no retry object there is nothing to do, which counts as Idle.
                lock (_lifeLock) outcome = _retry == null ? RetryOutcome.Idle : _retry.Tick();
                // Acquired, Idle and Disabled are the outcomes that can end retrying. The timer
                // is disposed only when the retry is no longer armed, so a pending retry keeps its
                // timer.
                if (outcome == RetryOutcome.Acquired
                    || outcome == RetryOutcome.Idle || outcome == RetryOutcome.Disabled)
                    lock (_lifeLock) { if (_retry == null || !_retry.Armed) DisarmOwnershipRetry(); }
            }
            catch (Exception ex) { GarvavelLog.Exception("mcp.retry", ex); }
        }

        /// <summary>
        /// The retry is cancelled and its timer disposed before teardown, so the stopped bridge is
        /// not left with a timer calling StartCore.
        /// </summary>
        private void StopCore()
        {
            DisarmOwnershipRetry();
            try
            {
                // Events are switched off before disposal so no further paths are queued from this
                // watcher.
                if (_watcher != null) { _watcher.EnableRaisingEvents = false; _watcher.Dispose(); _watcher = null; }
                var hb = Path.Combine(_baseDir, "bridge.json");
                // Only remove the heartbeat if it is ours.
                string pidMarker = "\"pid\":" + Process.GetCurrentProcess().Id + ",";
                // Same ownership check as RemoveOwnHeartbeat: only a heartbeat containing our own
                // pid marker is deleted.
                if (File.Exists(hb) && File.ReadAllText(hb).Contains(pidMarker)) File.Delete(hb);
                if (_ownership != null) _ownership.Dispose();
                _ownership = null;
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("mcp.stop", ex);
                LicDiag.Err("mcp_bridge", "stop", DiagReason.mcp_stop_failed, ex);
            }
        }

        // -- Queueing ------------------------------------------------------

        private void OnRequestFile(object sender, FileSystemEventArgs e) { Enqueue(e.FullPath); }

        /// <summary>
        /// Runs on watcher threads, on the start path, or under the lock during a takeover. The
        /// path is queued first, so it is never lost even if the event is missing or the raise
        /// fails.
        /// </summary>
        private void Enqueue(string path)
        {
            _pending.Enqueue(path);
            // A raise asks Revit to call Execute later on the main thread. A raise while one is
            // already pending adds no further call, which is why Execute drains everything queued.
            try { if (_event != null) _event.Raise(); }
            catch (Exception ex)
            {
                GarvavelLog.Exception("mcp.raise", ex);
                LicDiag.Err("mcp_bridge", "enqueue", DiagReason.raise_failed, ex);
            }
        }

        // -- On the main thread -------------------------------------------

        public void Execute(UIApplication app)
        {
            // The queue reference is read once per drain. A single Executor, sharing the bridge's
            // ledger, serves every request in this drain.
            var queue = _queue;
            var executor = new Executor(app, _ledger);
            // Keeps dequeuing until empty, including paths added by watcher threads while the loop
            // runs.
            while (_pending.TryDequeue(out string path))
            {
                if (path == null) continue;
                try
                {
                    // Before the first successful start there is no BridgeQueue; such paths are
                    // dequeued and dropped.
                    if (queue == null) continue;
                    // A path can be queued more than once (Created plus Renamed, or event plus
                    // sweep), so a file that no longer exists is logged and skipped.
                    if (!File.Exists(path))
                    {
                        LicDiag.Err("mcp_bridge", "execute", DiagReason.request_missing, null);
                        continue;
                    }

                    // BridgeQueue gets the current Unix time and the executor. A null result is
                    // treated as a malformed request.
                    var respPath = queue.ProcessFile(path, BridgeGate.NowUnix(), executor);
                    if (respPath == null) LicDiag.Err("mcp_bridge", "execute", DiagReason.malformed, null);
                }
                catch (Exception ex)
                {
                    GarvavelLog.Exception("mcp.execute", ex);
                    LicDiag.Err("mcp_bridge", "execute", DiagReason.internal_error, ex);
                    // Never leave a poison file that re-raises the event every loop.
                    try { if (File.Exists(path)) File.Delete(path); } catch { }
                }
            }
        }

        /// <summary>How many DWG files a request would touch.</summary>
        private static void CountFiles(UIApplication app, BridgeRequest req,
                                       out int dwg, out int other)
        {
            // Export counts as one non-DWG file. For other tools only the approved, resolved link
            // paths are counted by kind; refused paths are not counted.
            dwg = 0; other = 0;
            // Checked before resolving, so an export request never goes through link scoping.
            if (req.Tool == "garvavel_export_view") { other = 1; return; }
            BridgeCardText.CountByKind(ResolvePaths(app, req).Approved, ref dwg, ref other);
        }

        /// <summary>
        /// The request's paths checked against the active document's links
        /// (<see cref="BridgeLinkScope"/>). An empty path list falls back to the default selection,
        /// so "no paths" means "the usual set", not "nothing"; a path or file name that matches no
        /// link, or more than one, is refused.
        /// </summary>
        private static LinkScopeResult ResolvePaths(UIApplication app, BridgeRequest req)
            => BridgeLinkScope.Resolve(app.ActiveUIDocument?.Document, req.Paths);

        /// <summary>
        /// Logs a bad_path diagnostic and returns the error JSON listing every refused path,
        /// comma-separated.
        /// </summary>
        private static string NotALink(string id, List<string> refused)
        {
            LicDiag.Err("mcp_bridge", "fix", DiagReason.bad_path, null);
            return ErrorJson(id, LinkScope.CodeNotALink, "Not a link of the open model: " + string.Join(", ", refused));
        }

        // -- Tool dispatch --------------------------------------------------

        private static string Dispatch(UIApplication app, BridgeRequest req)
        {
            // Tool names map one-to-one to handlers. Any other name gets the unknown_tool error.
            string id = req.Id;
            // The fix_text origin scope is disposed when FixTextJson returns, so the origin
            // applies only to that one fix.
            switch (req.Tool)
            {
                case "garvavel_status":          return StatusJson(app, id);
                case "garvavel_scan_links":      return ScanLinksJson(app, id);
                case "garvavel_license_status":  return BridgeLicenseStatus.Json(id);
                case "garvavel_fix_text":
                    // The origin this request arrived with, scoped around the fix.
                    using (BridgeLicenseStatus.OriginScope(req.Source))
                        return FixTextJson(app, req);
                case "garvavel_export_view":     return ExportViewJson(app, req);
                default:
                    LicDiag.Err("mcp_bridge", "dispatch", DiagReason.unknown_tool, null);
                    return ErrorJson(id, "unknown_tool", "Unknown tool.");
            }
        }

        /// <summary>
        /// The reply is built by hand. With no document, data holds product, version, protocol,
        /// hasActiveDocument false and the BridgeWire status fields, with no title or model fields.
        /// </summary>
        private static string StatusJson(UIApplication app, string id)
        {
            UIDocument uiDoc = app.ActiveUIDocument;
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
            if (hasDoc)
            {
                sb.Append(',');
                Field(sb, "documentTitle", SafeTitle(uiDoc.Document));
            }
            // Always appended. SafeRevitYear and SafeEngineDeployed turn errors into "" and false,
            // so these fields cannot stop the reply.
            sb.Append(',').Append(BridgeWire.StatusFields(
                SafeRevitYear(app), SafeEngineDeployed()));
            if (hasDoc)
            {
                // Every failure degrades to the fields above and never
                // changes `ok`: this is a convenience, not a precondition.
                string model = SafeModelFields(uiDoc.Document);
                // An empty string means identity extraction failed; it is skipped so no stray
                // comma is written.
                if (model.Length > 0) sb.Append(',').Append(model);
            }
            // Closes both the data object and the outer reply object.
            sb.Append("}}");
            return sb.ToString();
        }

        /// <summary>
        /// Any exception yields "". Cloud models are flagged by the identity Kind being exactly
        /// "cloud".
        /// </summary>
        private static string SafeModelFields(Document doc)
        {
            try
            {
                var id = SolrivelSnapshotExtractor.IdentityOf(doc);
                // The snapshot key is derived from the model identity, so the same model yields
                // the same key.
                return BridgeWire.ModelFields(SnapshotKey.For(id), id.Kind == "cloud");
            }
            catch { return ""; }
        }

        private static string SafeRevitYear(UIApplication app)
        {
            try { return app.Application.VersionNumber ?? ""; }
            catch { return ""; }
        }

        private static bool SafeEngineDeployed()
        {
            try { return TrialCost.EngineDeployed(BridgeApprovalCard.AddinDir()); }
            catch { return false; }
        }

        /// <summary>
        /// Scans the active document's DWG links. One state cache and one backup service are shared
        /// by every link in the scan.
        /// </summary>
        private static string ScanLinksJson(UIApplication app, string id)
        {
            Document doc = app.ActiveUIDocument?.Document;
            if (doc == null) return ErrorJson(id, "no_active_document", "No active Revit document.");

            var results = new DwgLinkScanner(new RevitDwgLinkProvider(doc)).Scan();
            // Passing null to the cache constructor is the same choice made in FirstUnfixedFile.
            var cache = new GarvavelStateCache(null);
            var backups = new BackupDiscoveryService();
            var sb = new StringBuilder();
            sb.Append('{');
            Field(sb, "id", id); sb.Append(',');
            sb.Append("\"ok\":true,\"tool\":\"scan_links\",\"data\":{");
            sb.Append("\"count\":").Append(results.Count).Append(",\"links\":[");
            // Tracks whether a comma is needed before each link object; an empty scan gives
            // "links":[].
            bool first = true;
            foreach (var r in results)
            {
                if (!first) sb.Append(',');
                first = false;
                // Both the fixed flag and the status are computed per link from the same cache and
                // backups, so the two fields agree on one view of state.
                bool fixedNow = FixStatusEvaluator.IsCurrentlyFixed(r.Link.SourcePath, cache, backups);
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
                sb.Append("\"fixed\":").Append(fixedNow ? "true" : "false").Append(',');
                sb.Append(BridgeWire.LinkStatusField(status));
                sb.Append('}');
            }
            sb.Append("]}}");
            return sb.ToString();
        }

        /// <summary>
        /// Checks run in order: document, link scope, then licence, and only then the fix. A
        /// refusal at any step returns an error before anything is changed.
        /// </summary>
        private static string FixTextJson(UIApplication app, BridgeRequest req)
        {
            UIDocument uiDoc = app.ActiveUIDocument;
            Document doc = uiDoc?.Document;
            if (uiDoc == null || doc == null) return ErrorJson(req.Id, "no_active_document", "No active Revit document.");

            var scope = ResolvePaths(app, req);
            // A single refused path fails the whole request; nothing is fixed and the licence is
            // not consulted.
            if (scope.Refused.Count > 0) return NotALink(req.Id, scope.Refused);
            var paths = scope.Approved;
            // No approved link left, for example when the default selection finds no DWG or DXF
            // links.
            if (paths.Count == 0) return ErrorJson(req.Id, "no_links", "No fixable DWG/DXF links found.");

            // Refused here means "unlicensed", and that is all this reads it as.
            var gate = LicenseGuard.EnsureSilently("mcp.fix_text");
            // SilentGate decides from the gate alone whether a silent run may proceed. On refusal
            // the message comes from BridgeLicenseText.
            if (!SilentGate.MayRun(gate))
            {
                LicDiag.Err("mcp_bridge", "fix", DiagReason.license_denied, null);
                return ErrorJson(req.Id, "license", BridgeLicenseText.RunRefusal(gate, L.T("license.silent.blocked")));
            }

            // The peek is taken before the fix and compared with the counter after
            // it, to learn whether a use was charged.
            FixOutcome outcome = null;
            int peek = PeekUses();
            // The fix callback stores the full FixOutcome in the captured local and returns only
            // the fixed count. The commit callback charges a trial use for this tool.
            var counted = SilentRun.Execute(gate,
                fix: () => { outcome = FixGibberishCommand.RunSilently(uiDoc, paths); return outcome.FixedCount; },
                commit: () => LicenseGuard.CommitTrialUse("mcp.fix_text"));
            // Remaining uses are worked out from the gate, the counter before and after, whether
            // the run was counted, and the fixed and requested counts.
            int remaining = BridgeLinkStatus.Consumed(gate, peek, PeekUses(), counted.Counted, outcome.FixedCount, paths.Count);

            // Only when something failed does the reply name a file: the first requested path not
            // currently fixed, as a bare file name. Otherwise it is "".
            string failedFile = outcome.FailCount > 0 ? FirstUnfixedFile(paths) : "";

            var sb = new StringBuilder();
            sb.Append('{');
            Field(sb, "id", req.Id); sb.Append(',');
            sb.Append("\"ok\":true,\"tool\":\"fix_text\",\"data\":{");
            sb.Append("\"requested\":").Append(paths.Count).Append(',');
            sb.Append("\"fixed\":").Append(outcome.FixedCount).Append(',');
            sb.Append("\"failed\":").Append(outcome.FailCount).Append(',');
            sb.Append("\"reloaded\":").Append(outcome.ReloadOk).Append(',');
            sb.Append("\"entitiesReversed\":").Append(outcome.EntitiesReversed).Append(',');
            sb.Append("\"backupSaved\":").Append(outcome.AnyBackupSaved ? "true" : "false").Append(',');
            sb.Append("\"clean\":").Append(outcome.IsClean ? "true" : "false").Append(',');
            sb.Append(BridgeWire.FixFields(failedFile, remaining));
            sb.Append("}}");
            return sb.ToString();
        }

        /// <summary>
        /// Negative readings are clamped to 0, and any error also reads as 0, so the before/after
        /// comparison never sees a negative.
        /// </summary>
        private static int PeekUses()
        {
            // Read the counter only. NEVER log from here.
            try { return Math.Max(0, TrialStore.Peek()); }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Uses a fresh cache and backup service, and any exception yields "", so a failure here
        /// never breaks the fix reply.
        /// </summary>
        private static string FirstUnfixedFile(List<string> paths)
        {
            try
            {
                var cache = new GarvavelStateCache(null);
                var backups = new BackupDiscoveryService();
                // Paths are checked in request order; the first one not currently fixed wins.
                string unfixed = paths.FirstOrDefault(p => !FixStatusEvaluator.IsCurrentlyFixed(p, cache, backups));
                return unfixed == null ? "" : BridgeWire.FileNameOnly(unfixed);
            }
            catch (Exception) { return ""; }
        }

        /// <summary>Export the active view as PNG and return where it landed. Runs
        /// on the main thread through Revit's ImageExportOptions.</summary>
        private static string ExportViewJson(UIApplication app, BridgeRequest req)
        {
            UIDocument uiDoc = app.ActiveUIDocument;
            Document doc = uiDoc?.Document;
            if (uiDoc == null || doc == null) return ErrorJson(req.Id, "no_active_document", "No active Revit document.");

            // Every caller-supplied path is validated first: only a target inside
            // the export dir is accepted, and anything else is refused.
            string dataDir = GarvavelConfig.DataDir();
            // Only the first path is the target, and null is passed when none was given;
            // BridgeExportTarget decides the result.
            string requested = req.Paths.Count > 0 ? req.Paths[0] : null;
            // On failure badPath carries the error code returned to the client.
            bool okPath = BridgeExportTarget.TryResolve(dataDir, requested, out string file, out string badPath);
            if (req.Paths.Count > 1) { okPath = false; badPath = "bad_path"; }   // the export accepts ONE target
            if (!okPath) { LicDiag.Err("mcp_bridge", "export", DiagReason.bad_path, null); return ErrorJson(req.Id, badPath, "The export file must be a name inside the export folder."); }

            string dir = Path.GetDirectoryName(file);
            Directory.CreateDirectory(dir);

            // Resolve the FINAL path now that the folder exists, then re-check it.
            if (!BridgeExportTarget.TryResolve(dataDir, file, out file, out badPath))
            { LicDiag.Err("mcp_bridge", "export", DiagReason.bad_path, null); return ErrorJson(req.Id, badPath, "The export file must be a name inside the export folder."); }

            // Defaults to 6000. A failed int.TryParse sets px to 0, which the clamp raises to 512.
            // For example "abc" gives 512, "20000" gives 15000, and no value keeps 6000.
            int px = 6000;
            if (!string.IsNullOrEmpty(req.Px)) int.TryParse(req.Px, NumberStyles.Integer, CultureInfo.InvariantCulture, out px);
            px = Math.Max(512, Math.Min(15000, px));   // clamp UP as well as down: "px":1 must not reach the engine as a 1-pixel render

            // Set one second before the export, so a PNG whose timestamp rounds into the previous
            // second still passes the filter below.
            var t0 = DateTime.UtcNow.AddSeconds(-1);
            var iop = new ImageExportOptions
            {
                ExportRange = ExportRange.VisibleRegionOfCurrentView,
                FilePath = file,
                HLRandWFViewsFileType = ImageFileType.PNG,
                ShadowViewsFileType = ImageFileType.PNG,
                ZoomType = ZoomFitType.FitToPage,
                PixelSize = px,
            };
            doc.ExportImage(iop);

            // Results are found by timestamp, not by FilePath. Every PNG in the folder written
            // since t0 is reported as a full path, newest first.
            var produced = Directory.GetFiles(dir, "*.png")
                .Where(f => File.GetLastWriteTimeUtc(f) >= t0)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .ToList();

            var sb = new StringBuilder();
            sb.Append('{');
            Field(sb, "id", req.Id); sb.Append(',');
            sb.Append("\"ok\":true,\"tool\":\"export_view\",\"data\":{");
            Field(sb, "activeView", SafeViewName(uiDoc)); sb.Append(',');
            sb.Append("\"pixelSize\":").Append(px).Append(',');
            sb.Append("\"files\":[");
            for (int i = 0; i < produced.Count; i++)
            {
                if (i > 0) sb.Append(',');
                // Paths are escaped because they contain backslashes, for example C:\x becomes
                // C:\\x in the JSON.
                sb.Append('"').Append(Escape(produced[i])).Append('"');
            }
            sb.Append("]}}");
            return sb.ToString();
        }

        private static string SafeViewName(UIDocument uiDoc)
        {
            try { return uiDoc.ActiveView?.Name ?? ""; } catch { return ""; }
        }

        // -- Heartbeat -------------------------------------------------------

        private void WriteHeartbeat()
        {
            // The pid is followed by a comma because the requests field comes next.
            // RemoveOwnHeartbeat and StopCore rely on that comma in their marker.
            try
            {
                var sb = new StringBuilder();
                sb.Append('{');
                sb.Append("\"protocol\":").Append(Protocol).Append(',');
                Field(sb, "product", "Garvavel"); sb.Append(',');
                Field(sb, "version", "0.6.1"); sb.Append(',');
                // The live process id lets a client and a later instance tell whose heartbeat this
                // is.
                sb.Append("\"pid\":").Append(Process.GetCurrentProcess().Id).Append(',');
                Field(sb, "requests", _reqDir); sb.Append(',');
                Field(sb, "responses", _respDir);
                sb.Append('}');
                // Written through a temporary file, so a reader never sees a half-written
                // heartbeat.
                WriteAtomic(Path.Combine(_baseDir, "bridge.json"), sb.ToString());
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("mcp.heartbeat", ex);
                LicDiag.Err("mcp_bridge", "heartbeat", DiagReason.heartbeat_failed, ex);
            }
        }

        // -- JSON helpers ------------------------------------------------------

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

        /// <summary>
        /// A null value becomes JSON null. The key is written unescaped, so it must be a plain
        /// literal, as every caller here passes.
        /// </summary>
        private static void Field(StringBuilder sb, string key, string value)
        {
            sb.Append('"').Append(key).Append("\":");
            // Escape is called only for non-null values, which is why Escape itself does no null
            // check.
            if (value == null) sb.Append("null");
            else sb.Append('"').Append(Escape(value)).Append('"');
        }

        private static string Escape(string s)
        {
            var sb = new StringBuilder(s.Length + 8);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes the full content to path.tmp first, then swaps it into place. A reader sees the
        /// old file, no file, or the complete new one.
        /// </summary>
        private static void WriteAtomic(string path, string content)
        {
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, content, Utf8NoBom);
            // The old file is removed first because File.Move does not replace an existing target.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        private static string SafeTitle(Document doc)
        {
            try { return SolrivelRevitOps.ModelNameOf(doc); } catch { return ""; }
        }

        // ------------------------------------------------------------------
        // User working copy of the MCP bridge, provisioned from the machine folder.
        // ------------------------------------------------------------------

        /// <summary>%ProgramFiles%\Garvavel\bin, resolved from Environment.</summary>
        internal static string SolrivelMcpMachineDir()
            => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Garvavel", "bin");

        /// <summary>
        /// Resolves the machine folder, then hands the copy to a background task and returns at
        /// once. The catch here covers only resolving and scheduling, not work done inside the
        /// task.
        /// </summary>
        private static void ProvisionUserMcpCopy()
        {
            try
            {
                string machineDir = SolrivelMcpMachineDir();
                // Best-effort, detached from the caller: nothing here may delay the
                // ribbon, and the copy is IO, not Revit work.
                Task.Run(() =>
                {
                    // UpToDate and Failed are not logged; any other outcome is logged by name.
                    var outcome = SolrivelMcpProvisioner.EnsureUserCopy(machineDir);
                    if (outcome != SolrivelMcpProvisioner.Outcome.UpToDate
                        && outcome != SolrivelMcpProvisioner.Outcome.Failed)
                        GarvavelLog.Write("mcp.provision", outcome.ToString());
                });
            }
            catch (Exception ex) { GarvavelLog.Exception("mcp.provision", ex); }
        }

        // -- Executor ----------------------------------------------------------

        private sealed class Executor : IBridgeExecutor, IBridgeTrialPlanner
        {
            /// <summary>
            /// Built fresh for each Execute drain, so it always holds the UIApplication passed to
            /// that call.
            /// </summary>
            private readonly UIApplication _app;
            private readonly ApprovalLedger _ledger;

            public Executor(UIApplication app, ApprovalLedger ledger)
            {
                _app = app;
                _ledger = ledger;
            }

            /// <summary>
            /// Runs the request through the same Dispatch used for every tool.
            /// </summary>
            public string Execute(BridgeRequest req) { return Dispatch(_app, req); }

            /// <summary>
            /// Requests are refused before an approval card is shown if there is no document, a
            /// fix names something that is not a link, the export target is bad, or the card's own
            /// checks refuse. The first refusal found wins.
            /// </summary>
            public string RefuseBeforeApproval(BridgeRequest req)
            {
                // No document refuses every tool, before any card.
                if (_app.ActiveUIDocument?.Document == null)
                    return ErrorJson(req.Id, "no_active_document", "No active Revit document.");
                // Only fix_text is link-scoped here; any refused path gives the not-a-link error
                // before a card is shown.
                if (req.Tool == "garvavel_fix_text" && ResolvePaths(_app, req).Refused is { Count: > 0 } refused)
                    return NotALink(req.Id, refused);
                // The export target check runs first; the approval card's own check runs only if
                // that one returns null.
                return BridgeExportTarget.RefusalBeforeCard(req, GarvavelConfig.DataDir())
                    ?? BridgeApprovalCard.RefusalBeforeCard(req);
            }

            public void RequestApproval(BridgeRequest req)
            {
                // File counts are taken at approval time from the current document. The clock is
                // passed as a method group so the card reads the time itself.
                CountFiles(_app, req, out int dwg, out int other);
                BridgeApprovalCard.Ask(_app.MainWindowHandle, req, dwg, other, _ledger, BridgeGate.NowUnix);
            }

            public BridgeTrialPlan PlanTrial(BridgeRequest req)
            {
                // Only fix_text consumes trial uses, so any other tool gets null, meaning no trial
                // plan.
                if (req.Tool != "garvavel_fix_text") return null;
                CountFiles(_app, req, out int dwg, out int other);
                return BridgeApprovalCard.Plan(dwg, other);
            }

            public void ShowShortfall(BridgeRequest req, BridgeTrialPlan plan)
            {
                BridgeApprovalCard.ShowShortfall(_app.MainWindowHandle, req, plan);
            }
        }
    }
}
