/*
 * Implements the AI card's Revit tools and their trial pricing. Document reads and the FixText run
 * go through SolrivelApiQueue to Revit's API context, while classification and log reading run on
 * the thread pool. A scan, by ScanLinks or by FixText called with no paths, records per-path
 * status, DWG class, the broken subset and the default selection. PlannedUses and PlannedUsesFor
 * price work against that record, and PlannedUses also keeps its figure so FixText can refuse a
 * run that would cost more than the card showed. Failures come back as Result failures with
 * localized text, while cancellation is rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garvavel.Core.I18n;
using Garvavel.Core.Licensing;
using VitSchedules.Core.Contracts;
using VitSchedules.Core.Ai.Frozen;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// The AI card's Revit tools. Document work runs on Revit's API context
    /// through the queue.
    /// </summary>
    internal sealed class SolrivelRevitTools : IRevitTools, ITrialCost
    {
        private readonly SolrivelApiQueue _queue;
        private readonly ISolrivelRevitOps _ops;
        private readonly Func<int, string> _logTail;
        private readonly Func<bool> _engineDeployed;
        /// <summary>
        /// Pair of the file count and the uses priced by the last PlannedUses call for
        /// dwg_editor.fix_text, replaced as a new array so readers never see half of an old pair;
        /// null until the first such call.
        /// </summary>
        private volatile int[] _lastPlanned;
        /// <summary>
        /// Whether that last pricing matched a scan's selection; the default FixText run reads this
        /// before refusing on unchecked links.
        /// </summary>
        private volatile bool _lastPlannedDefault;
        public int? LastPlannedFiles { get { return _lastPlanned == null ? (int?)null : _lastPlanned[0]; } }
        public int? LastPlannedUses { get { return _lastPlanned == null ? (int?)null : _lastPlanned[1]; } }
        private readonly Func<bool> _licensed;
        private const int MaxNamesInMessage = 5;
        /// <summary>
        /// Snapshot of the last scan, replaced whole by RememberScan or Classified and never
        /// changed in place, so a reader holding a reference sees a consistent set.
        /// </summary>
        private volatile string[] _lastBroken = new string[0];
        private volatile string[] _lastDefault = new string[0];
        private volatile Dictionary<string, string> _lastStatus =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private volatile Dictionary<string, bool> _lastIsDwg =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public SolrivelRevitTools(SolrivelApiQueue queue, ISolrivelRevitOps ops,
            Func<int, string> logTail, Func<bool> engineDeployed = null,
            Func<bool> licensed = null)
        {
            _queue = queue ?? throw new ArgumentNullException("queue");
            _ops = ops ?? throw new ArgumentNullException("ops");
            _logTail = logTail ?? throw new ArgumentNullException("logTail");
            // Missing delegates default to false, meaning no engine and no license.
            _engineDeployed = engineDeployed ?? (() => false);
            _licensed = licensed ?? (() => false);
        }

        /// <summary>
        /// The count the card prices, before any of it runs. When the count
        /// matches the last scan's broken or default selection, the default paths
        /// are priced; otherwise the count is priced against the last scan's classes.
        /// </summary>
        public int PlannedUses(string actionId, int files)
        {
            try
            {
                // Other actions are priced as structural-only work with no engine, for example 3
                // files as TrialCost.PlannedUses(0, 3, false), and they leave the recorded figure
                // untouched.
                if (files <= 0) return 0;
                if (!string.Equals(actionId, "dwg_editor.fix_text", StringComparison.Ordinal))
                {
                    return TrialCost.PlannedUses(0, files, false);
                }
                string[] last = _lastBroken;
                string[] fallback = _lastDefault;
                // True when the count equals the size of the last broken list or of the last
                // default list, for example 4 broken links and files = 4; either match prices the
                // default paths.
                bool priced = (last.Length != 0 && last.Length == files)
                    || (fallback.Length != 0 && fallback.Length == files);
                int upper = priced
                    ? PlannedUsesFor(fallback)
                    : UpperBoundForCount(files);
                _lastPlannedDefault = priced;
                _lastPlanned = new[] { files, upper };
                return upper;
            }
            catch (Exception)
            {
                // If pricing throws, one use is quoted for any positive count.
                return files > 0 ? 1 : 0;
            }
        }

        private int UpperBoundForCount(int files)
        {
            var classified = _lastStatus;
            // An empty map means no scan has run this session.
            if (classified.Count == 0)
            {
                // No scan this session: price every file as a DWG.
                return TrialCost.PlannedUses(files, 0, EngineDeployed());
            }
            int dwg = 0, structural = 0;
            foreach (var kv in classified)
            {
                if (!Runnable(kv.Value)) continue;
                if (IsDwgScanned(kv.Key)) dwg++; else structural++;
            }
            // DWGs fill the count first and structural files the rest; for example, 2 runnable
            // DWGs, 5 structural and files = 4 give n = 2 and s = 2.
            int n = Math.Min(files, dwg);
            int s = Math.Min(files - n, structural);
            return TrialCost.PlannedUses(n, s, EngineDeployed());
        }

        private static bool Runnable(string status)
        {
            // Only these three statuses mean no work; any other status, including one not listed
            // here, is priced.
            return status != "fixed" && status != "missing" && status != "unreadable";
        }

        /// <summary>
        /// What a named selection will run, per the last scan: a path that scan
        /// left fixed, missing or unreadable costs nothing; the rest are priced
        /// by their DWG or structural class.
        /// </summary>
        public int PlannedUsesFor(IReadOnlyList<string> paths)
        {
            try
            {
                if (paths == null || paths.Count == 0) return 0;
                var status = _lastStatus;
                int dwg = 0, structural = 0;
                // Paths equal ignoring case are priced once, and a path with no recorded verdict
                // is priced.
                foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    string verdict;
                    if (status.TryGetValue(path ?? "", out verdict) && !Runnable(verdict))
                    {
                        continue;
                    }
                    if (IsDwgScanned(path)) dwg++; else structural++;
                }
                return TrialCost.PlannedUses(dwg, structural, EngineDeployed());
            }
            catch (Exception)
            {
                return paths != null && paths.Count > 0 ? 1 : 0;
            }
        }

        // The class the scan recorded for it; a path that scan never saw is
        // classed by its extension.
        private bool IsDwgScanned(string path)
        {
            bool dwg;
            if (path != null && _lastIsDwg.TryGetValue(path, out dwg)) return dwg;
            return IsDwg(path);
        }

        /// <summary>
        /// True when a card was priced, the run is not licensed, and the run
        /// would spend more than that card's figure.
        /// </summary>
        internal bool PriceAboveCard(IReadOnlyList<string> paths)
        {
            var last = _lastPlanned;
            // With no card priced there is no figure to compare against, so nothing is refused.
            if (last == null) return false;
            if (Licensed()) return false;
            // Compares the fresh price of the actual paths with the card's figure; for example, a
            // card that showed 3 against a run now worth 4 gives true.
            return PlannedUsesFor(paths) > last[1];
        }
        private bool Licensed()
        {
            // A throwing delegate counts as not licensed.
            try { return _licensed(); } catch (Exception) { return false; }
        }
        private bool EngineDeployed()
        {
            // A throwing delegate counts as not deployed.
            try { return _engineDeployed(); } catch (Exception) { return false; }
        }

        /// <summary>
        /// The line a run answers unchecked links with when the user is not
        /// licensed.
        /// </summary>
        internal static string UncheckedUnpricedMessage(IReadOnlyList<string> paths)
        {
            var inv = CultureInfo.InvariantCulture;
            // Line breaks in the title become spaces so the message stays on one line.
            string title = (Garvavel.Core.I18n.L.T("fix.title.short") ?? "")
                .Replace('\n', ' ');
            var named = paths.Take(MaxNamesInMessage).Select(FileNameOf).ToList();
            if (paths.Count == 1)
            {
                return string.Format(inv,
                    Garvavel.Core.I18n.L.T("solrivel.host.unchecked_unpriced_one"),
                    named[0], title);
            }
            // For example, 7 paths list five names followed by ", …", with the full count 7 passed
            // to the format separately.
            string list = string.Join(", ", named) + (paths.Count > MaxNamesInMessage ? ", …" : "");
            return string.Format(inv,
                Garvavel.Core.I18n.L.T("solrivel.host.unchecked_unpriced"),
                paths.Count, list, title);
        }
        private static string FileNameOf(string path)
        {
            // Falls back to the raw path when there is no file name or the path cannot be parsed.
            try { var n = Path.GetFileName(path); return string.IsNullOrEmpty(n) ? path : n; }
            catch (ArgumentException) { return path; }
        }
        internal static bool IsDwg(string path)
        {
            try { return string.Equals(Path.GetExtension(path ?? ""), ".dwg", StringComparison.OrdinalIgnoreCase); }
            catch (ArgumentException) { return false; }
        }

        /// <summary>
        /// Record what the scan measured so the next priced card can use it:
        /// status by path, the known-bad subset and the default selection.
        /// </summary>
        private void RememberScan(IReadOnlyList<LinkInfo> links)
        {
            var status = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Rows without a path are skipped, and a repeated path keeps the status of its last
            // row.
            foreach (var l in links) if (!string.IsNullOrEmpty(l.Path)) status[l.Path] = l.Status;
            _lastStatus = status;
            _lastBroken = links
                .Where(l => l.Status == "broken_hebrew" && !string.IsNullOrEmpty(l.Path))
                .Select(l => l.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // The default selection is derived by SolrivelLinkSelection from the same rows.
            _lastDefault = SolrivelLinkSelection.DefaultFixPaths(links).ToArray();
        }

        /// <summary>
        /// Scan on the API context and hand back the classified rows, or null when
        /// there is no document.
        /// </summary>
        private async Task<List<LinkInfo>> Classified(CancellationToken ct)
        {
            var ops = _ops;
            // Only the document read goes through the queue; a null result there means no open
            // document.
            var rows = await _queue.Run(() => ops.HasDocument
                ? ops.LinkRows()
                : null, ct).ConfigureAwait(false);
            if (rows == null) return null;
            var isDwg = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in rows)
            {
                // Rows whose type could not be classified leave no entry, so IsDwgScanned falls
                // back to the file extension for them.
                if (r != null && !string.IsNullOrEmpty(r.Path) && r.IsDwg.HasValue) isDwg[r.Path] = r.IsDwg.Value;
            }
            _lastIsDwg = isDwg;
            // Classification runs on the thread pool, so IsFixed and ContentVerdict are called off
            // the API context.
            return await Task.Run(() =>
            {
                Func<string, bool> isFixed = ops.IsFixed;
                Func<string, string> content = ops.ContentVerdict;
                return rows.Select(r => SolrivelLinkClassifier.Classify(r, isFixed, content)).ToList();
            }, ct).ConfigureAwait(false);
        }

        // A failing tool is reported with a fixed message and its exception
        // type, never the exception text.
        private static Result<T> Fail<T>(Exception error, string key)
        {
            // Busy gets its own code so the caller can try again later; any other error carries
            // its type name as the detail.
            if (error is SolrivelRevitBusyException)
            {
                return Result<T>.Failure("revit_busy",
                    Garvavel.Core.I18n.L.T("solrivel.host.revit_busy"), null);
            }
            return Result<T>.Failure("failed",
                Garvavel.Core.I18n.L.T(key), error.GetType().Name);
        }

        public async Task<Result<string>> Status(CancellationToken ct)
        {
            try
            {
                var ops = _ops;
                var text = await _queue.Run(() => ops.HasDocument
                    ? ops.StatusText()
                    : null, ct).ConfigureAwait(false);
                if (text == null)
                {
                    return Result<string>.Failure("no_document",
                        Garvavel.Core.I18n.L.T("solrivel.host.no_document"), null);
                }
                return Result<string>.Success(text);
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates instead of becoming a failed Result.
                throw;
            }
            catch (Exception error)
            {
                return Fail<string>(error, "solrivel.host.tool_failed");
            }
        }

        public Task<Result<IReadOnlyList<LinkInfo>>> ScanLinks(CancellationToken ct)
        {
            return Links(false, ct);
        }

        public Task<Result<IReadOnlyList<LinkInfo>>> ListFixed(CancellationToken ct)
        {
            return Links(true, ct);
        }

        private async Task<Result<IReadOnlyList<LinkInfo>>> Links(bool onlyFixed,
            CancellationToken ct)
        {
            try
            {
                var all = await Classified(ct).ConfigureAwait(false);
                if (all == null)
                {
                    return Result<IReadOnlyList<LinkInfo>>.Failure("no_document",
                        Garvavel.Core.I18n.L.T("solrivel.host.no_document"), null);
                }
                // ListFixed does not record the scan, so it never changes the pricing snapshot.
                if (onlyFixed)
                {
                    return Result<IReadOnlyList<LinkInfo>>.Success(
                        all.Where(l => l.Status == "fixed").ToList());
                }
                RememberScan(all);
                return Result<IReadOnlyList<LinkInfo>>.Success(
                    (IReadOnlyList<LinkInfo>)all);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception error)
            {
                return Fail<IReadOnlyList<LinkInfo>>(error, "solrivel.host.tool_failed");
            }
        }

        public async Task<Result<string>> ReadLog(int lines, CancellationToken ct)
        {
            try
            {
                // The host owns its log and hands back its tail; lines is
                // clamped here so a generous model ask cannot turn the file
                // into the reply.
                int n = Math.Max(1, Math.Min(500, lines));
                var text = await Task.Run(() => _logTail(n) ?? "", ct).ConfigureAwait(false);
                return Result<string>.Success(text);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception error)
            {
                return Fail<string>(error, "solrivel.host.tool_failed");
            }
        }
        public async Task<Result<FixTextOutcome>> FixText(IReadOnlyList<string> paths,
            CancellationToken ct)
        {
            try
            {
                var ops = _ops;
                // Null and empty entries are dropped; if none remain, the run falls back to the
                // default selection from a fresh scan.
                var wanted = paths == null
                    ? new List<string>()
                    : paths.Where(p => !string.IsNullOrEmpty(p)).ToList();
                if (wanted.Count == 0)
                {
                    var scanned = await Classified(ct).ConfigureAwait(false);
                    if (scanned == null)
                    {
                        return Result<FixTextOutcome>.Failure("no_document",
                            Garvavel.Core.I18n.L.T("solrivel.host.no_document"), null);
                    }
                    RememberScan(scanned);
                    // Read after RememberScan has replaced it with this scan's default selection.
                    wanted = _lastDefault.ToList();
                    if (wanted.Count == 0)
                    {
                        return Result<FixTextOutcome>.Failure("failed",
                            L.T("solrivel.host.no_links"), null);
                    }
                    // Without a license, a default run that was not priced as the
                    // default refuses while unchecked links remain.
                    var uncheckedAll = scanned
                        .Where(l => l.Status == "unchecked" && !string.IsNullOrEmpty(l.Path))
                        .Select(l => l.Path)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    // Refuses only when unchecked links exist, the last card was not priced as the
                    // default, and there is no license; the message names those unchecked links.
                    if (uncheckedAll.Count > 0 && !_lastPlannedDefault && !Licensed())
                    {
                        return Result<FixTextOutcome>.Failure("failed",
                            UncheckedUnpricedMessage(uncheckedAll), null);
                    }
                }
                // A run that has grown past the priced card is refused.
                if (PriceAboveCard(wanted))
                {
                    return Result<FixTextOutcome>.Failure("failed",
                        Garvavel.Core.I18n.L.T("solrivel.host.price_above_card"), null);
                }
                // Runs on the API context, and its flags are checked in the order no document, no
                // links, blocked before any counts are returned.
                var run = await _queue.Run(() => ops.FixSilently(wanted), ct)
                    .ConfigureAwait(false);
                if (run.NoDocument)
                {
                    return Result<FixTextOutcome>.Failure("no_document",
                        Garvavel.Core.I18n.L.T("solrivel.host.no_document"), null);
                }
                if (run.NoLinks)
                {
                    return Result<FixTextOutcome>.Failure("failed",
                        Garvavel.Core.I18n.L.T("solrivel.host.no_links"), null);
                }
                if (run.Blocked)
                {
                    return Result<FixTextOutcome>.Failure("failed",
                        Garvavel.Core.I18n.L.T("solrivel.host.fix_blocked"), null);
                }
                return Result<FixTextOutcome>.Success(new FixTextOutcome
                {
                    Requested = run.Requested,
                    Fixed = run.Fixed,
                    Failed = run.Failed,
                    FirstFailedFile = run.FirstFailedFile ?? "",
                    TrialUsesConsumed = run.TrialUsesConsumed,
                    BackupSaved = run.BackupSaved
                });
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception error)
            {
                return Fail<FixTextOutcome>(error, "solrivel.host.fix_failed");
            }
        }
    }
}
