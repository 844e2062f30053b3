using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VitSchedules.Core.Ai.Frozen;
using VitSchedules.Core.Contracts;
using Garvavel.Core.I18n;
using Garvavel.Core.Licensing;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// Fail maps this exception to the "revit_busy" code rather than the generic failure.
    /// </summary>
    internal sealed class SolrivelRevitBusyException : InvalidOperationException
    {
        public SolrivelRevitBusyException() : base("revit_busy") { }
    }

    /// <summary>
    /// The Revit document access the agent engine's frozen tool adapter needs. It runs on a
    /// background thread and must never touch the document itself: every document access goes
    /// through SolrivelApiQueue.Run.
    /// </summary>
    internal sealed class SolrivelRevitTools : IRevitTools, ITrialCost
    {
        private readonly SolrivelApiQueue _queue;
        private readonly ISolrivelRevitOps _ops;
        private readonly System.Func<int, string> _logTail;
        private readonly System.Func<bool> _engineDeployed;
        // What the run the card last showed was priced at: files and uses.
        private volatile int[] _lastPlanned;
        /// <summary>
        /// Whether the last priced count matched the broken list or the default run; a default run
        /// with unchecked models is allowed only when it did.
        /// </summary>
        private volatile bool _lastPlannedDefault;

        private readonly System.Func<bool> _licensed;

        private const int MaxNamesInMessage = 5;

        /// <summary>
        /// The files the run the card last showed was priced at, and its uses - null before any
        /// card has carried a fee.
        /// </summary>
        public int? LastPlannedFiles => _lastPlanned?[0];
        public int? LastPlannedUses => _lastPlanned?[1];

        /// <summary>
        /// The broken referenced models the last scan reported.
        /// </summary>
        private volatile string[] _lastBroken = Array.Empty<string>();
        /// What the default run would fix, to price with and then to run.
        private volatile string[] _lastDefault = Array.Empty<string>();

        /// <summary>
        /// The status each referenced model had on the last scan, by path.
        /// </summary>
        private volatile System.Collections.Generic.Dictionary<string, string>
            _lastStatus = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// What the referenced model at each path reported as, from the last classification - so a
        /// run is priced against files whose kind was read rather than against the extension the
        /// path ends in. Empty before the first scan.
        /// </summary>
        private volatile System.Collections.Generic.Dictionary<string, bool>
            _lastIsDwg = new System.Collections.Generic.Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public SolrivelRevitTools(SolrivelApiQueue queue, ISolrivelRevitOps ops,
            Func<int, string> logTail, Func<bool> engineDeployed = null, Func<bool> licensed = null)
        {
            _queue = queue ?? throw new ArgumentNullException(nameof(queue));
            _ops = ops ?? throw new ArgumentNullException(nameof(ops));
            _logTail = logTail ?? throw new ArgumentNullException(nameof(logTail));
            _engineDeployed = engineDeployed ?? (() => false);
            _licensed = licensed ?? (() => false);
        }

        /// <summary>
        /// What the frozen tool ABI charges: the name the fee is taken for and how many files.
        /// </summary>
        public int PlannedUses(string actionId, int files)
        {
            try
            {
                // Zero or a negative count costs nothing, and nothing is recorded as shown on the
                // card.
                if (files <= 0)
                {
                    return 0;
                }
                // Only the fix is priced against what the last scan read.
                if (!string.Equals(actionId, "dwg_editor.fix_text", StringComparison.Ordinal))
                {
                    // Any other action is priced as non-DWG files and is not recorded as the
                    // card's price.
                    return TrialCost.PlannedUses(0, files, false);
                }
                var broken = _lastBroken;
                var defaults = _lastDefault;
                // Example: with 3 broken models, a request for 3 files prices the default run's
                // actual paths; a request for 4 falls to the ceiling.
                var matches = (broken.Length > 0 && broken.Length == files) ||
                              (defaults.Length > 0 && defaults.Length == files);

                // When the count matches the broken list or the default run, what that run will
                // free is priced; otherwise the ceiling over the count.
                var uses = matches ? PlannedUsesFor(defaults) : UpperBoundForCount(files);
                _lastPlannedDefault = matches;
                _lastPlanned = new[] { files, uses };
                return uses;
            }
            catch (Exception)
            {
                // Never quiet: one use for any positive count.
                return files > 0 ? 1 : 0;
            }
        }

        /// <summary>
        /// The ceiling over a count of files, split by the kinds the last scan read among the
        /// models it could still run on.
        /// </summary>
        private int UpperBoundForCount(int files)
        {
            var scanned = _lastStatus;
            if (scanned.Count == 0)
            {
                // Before any scan every file is priced as DWG.
                return TrialCost.PlannedUses(files, 0, EngineDeployed());
            }
            var dwg = 0;
            var other = 0;
            foreach (var pair in scanned)
            {
                if (!Runnable(pair.Value))
                {
                    continue;           // nothing to fix, so nothing to charge
                }
                if (IsDwgScanned(pair.Key))
                {
                    dwg++;
                }
                else
                {
                    other++;
                }
            }
            // Example: 5 files against 2 runnable DWG and 10 others gives 2 DWG and 3 others;
            // files beyond the runnable models are not charged.
            var onDwg = Math.Min(files, dwg);
            return TrialCost.PlannedUses(onDwg, Math.Min(files - onDwg, other), EngineDeployed());
        }

        private static bool Runnable(string status)
        {
            // Any status other than these three, including one unknown here, counts as something a
            // run can reset.
            return status != "fixed" && status != "missing" && status != "unreadable";
        }

        /// <summary>
        /// A fix run priced against the files it will actually reset, at the kind the last scan
        /// read each one. Paths the last scan never saw are priced by their extension.
        /// </summary>
        public int PlannedUsesFor(IReadOnlyList<string> paths)
        {
            try
            {
                if (paths == null || paths.Count == 0)
                {
                    return 0;
                }
                var scanned = _lastStatus;
                var dwg = 0;
                var other = 0;
                // Duplicate paths, compared case-insensitively, are charged once.
                foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // A path the last scan never saw is always charged.
                    if (scanned.TryGetValue(path ?? "", out var status) && !Runnable(status))
                    {
                        continue;       // fixed, missing or unreadable is not something this run will reset
                    }
                    if (IsDwgScanned(path))
                    {
                        dwg++;
                    }
                    else
                    {
                        other++;
                    }
                }
                return TrialCost.PlannedUses(dwg, other, EngineDeployed());
            }
            catch (Exception)
            {
                return paths == null || paths.Count <= 0 ? 0 : 1;  // never zero over a real file
            }
        }

        /// <summary>
        /// A referenced-model file's kind as the last scan took it; one the last scan never saw
        /// falls back to the extension.
        /// </summary>
        private bool IsDwgScanned(string path)
        {
            // The kind read from the document wins over the extension; only unseen paths fall back
            // to it.
            return path != null && _lastIsDwg.TryGetValue(path, out var dwg) ? dwg : IsDwg(path);
        }

        /// <summary>
        /// Whether a run is charged more than the card last showed the user. False before any card
        /// has carried a fee, and for a licensed user.
        /// </summary>
        internal bool PriceAboveCard(IReadOnlyList<string> paths)
        {
            var shown = _lastPlanned;
            if (shown == null)
            {
                return false;
            }
            if (Licensed())
            {
                return false;
            }
            // Compared with the uses the card showed, not the files; a run can cover more files
            // and still pass if it costs no more.
            return PlannedUsesFor(paths) > shown[1];
        }

        private bool Licensed()
        {
            try
            {
                return _licensed();
            }
            catch (Exception)
            {
                return false;   // charged, never free
            }
        }

        private bool EngineDeployed()
        {
            try
            {
                return _engineDeployed();
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The message for a default run over referenced models no scan has checked, naming the
        /// first few of them.
        /// </summary>
        internal static string UncheckedUnpricedMessage(IReadOnlyList<string> paths)
        {
            var inv = CultureInfo.InvariantCulture;
            // Line breaks in the short title are flattened so the name fits within one sentence.
            var tool = (L.T("fix.title.short") ?? "").Replace('\n', ' ');
            var names = paths.Take(MaxNamesInMessage).Select(FileNameOf).ToList();
            if (paths.Count == 1)
            {
                return string.Format(inv, L.T("solrivel.host.unchecked_unpriced_one"), names[0], tool);
            }
            // Example: 7 paths list the first 5 names followed by an ellipsis, while the count
            // shown is still 7.
            var listed = string.Join(", ", names) + (paths.Count > MaxNamesInMessage ? ", …" : "");
            return string.Format(inv, L.T("solrivel.host.unchecked_unpriced"), paths.Count, listed, tool);
        }

        private static string FileNameOf(string path)
        {
            try
            {
                var name = Path.GetFileName(path);
                // A path ending in a separator has no file name, so the full path is shown.
                return string.IsNullOrEmpty(name) ? path : name;
            }
            catch (ArgumentException)
            {
                return path;
            }
        }

        /// <summary>
        /// Whether a path's extension names a DWG file. No-throw for null or junk.
        /// </summary>
        internal static bool IsDwg(string path)
        {
            try
            {
                return string.Equals(Path.GetExtension(path ?? ""), ".dwg", StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private void RememberScan(IReadOnlyList<LinkInfo> links)
        {
            var scanned = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var l in links)
            {
                if (!string.IsNullOrEmpty(l.Path))
                {
                    // With duplicate paths the last row's status wins.
                    scanned[l.Path] = l.Status;
                }
            }
            _lastStatus = scanned;
            _lastBroken = links.Where(l => l.Status == "broken_hebrew" && !string.IsNullOrEmpty(l.Path))
                               .Select(l => l.Path)
                               .Distinct(StringComparer.OrdinalIgnoreCase)
                               .ToArray();
            // The broken list and the default run are saved together here, so PlannedUses compares
            // against one scan.
            _lastDefault = SolrivelLinkSelection.DefaultFixPaths(links).ToArray();
        }

        /// Reads every link on the host thread, remembers each model's kind for pricing and
        /// classifies the rows; null when no document is open.
        private async Task<List<LinkInfo>> Classified(CancellationToken ct)
        {
            var ops = _ops;
            // Only the document reads run on the host thread; classification below runs on the
            // thread pool.
            var rows = await _queue.Run(() => ops.HasDocument ? ops.LinkRows() : null,
                                        ct).ConfigureAwait(false);
            if (rows == null)
            {
                return null;
            }
            var kinds = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in rows)
            {
                if (r != null && !string.IsNullOrEmpty(r.Path) && r.IsDwg.HasValue)
                {
                    kinds[r.Path] = r.IsDwg.Value;
                }
            }
            // Kinds are replaced even when the scan is later not remembered, such as for
            // ListFixed.
            _lastIsDwg = kinds;
            return await Task.Run(() =>
            {
                Func<string, bool> isFixed = ops.IsFixed;
                Func<string, string> content = ops.ContentVerdict;
                return rows.Select(r => SolrivelLinkClassifier.Classify(r, isFixed, content)).ToList();
            }, ct).ConfigureAwait(false);
        }

        private static Result<T> Fail<T>(Exception error, string key)
        {
            if (error is SolrivelRevitBusyException)
            {
                return Result<T>.Failure("revit_busy", L.T("solrivel.host.revit_busy"));
            }
            return Result<T>.Failure("failed", L.T(key), error.GetType().Name);
        }

        public async Task<Result<string>> Status(CancellationToken ct)
        {
            try
            {
                var ops = _ops;
                var text = await _queue.Run(() => ops.HasDocument ? ops.StatusText() : null,
                                            ct).ConfigureAwait(false);
                return text == null
                    ? Result<string>.Failure("no_document", L.T("solrivel.host.no_document"))
                    : Result<string>.Success(text);
            }
            catch (OperationCanceledException) { throw; }   // never wrapped into a Result
            catch (Exception e)
            {
                return Fail<string>(e, "solrivel.host.tool_failed");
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

        private async Task<Result<IReadOnlyList<LinkInfo>>> Links(bool onlyFixed, CancellationToken ct)
        {
            try
            {
                var list = await Classified(ct).ConfigureAwait(false);
                if (list == null)
                {
                    return Result<IReadOnlyList<LinkInfo>>.Failure("no_document", L.T("solrivel.host.no_document"));
                }

                if (onlyFixed)
                {
                    return Result<IReadOnlyList<LinkInfo>>.Success(
                        list.Where(l => l.Status == "fixed").ToList());
                }

                RememberScan(list);
                return Result<IReadOnlyList<LinkInfo>>.Success(list);
            }
            catch (OperationCanceledException) { throw; }   // never wrapped into a Result
            catch (Exception e)
            {
                return Fail<IReadOnlyList<LinkInfo>>(e, "solrivel.host.tool_failed");
            }
        }

        public async Task<Result<string>> ReadLog(int lines, CancellationToken ct)
        {
            try
            {
                // Example: 0 becomes 1 and 10000 becomes 500.
                var n = Math.Max(1, Math.Min(500, lines));   // clamp the model's input
                return Result<string>.Success(
                    await Task.Run(() => _logTail(n) ?? "", ct).ConfigureAwait(false));
            }
            catch (OperationCanceledException) { throw; }   // never wrapped into a Result
            catch (Exception e)
            {
                return Fail<string>(e, "solrivel.host.tool_failed");
            }
        }

        public async Task<Result<FixTextOutcome>> FixText(IReadOnlyList<string> paths, CancellationToken ct)
        {
            try
            {
                var ops = _ops;
                var wanted = paths == null
                    ? new List<string>()
                    : paths.Where(p => !string.IsNullOrEmpty(p)).ToList();
                if (wanted.Count == 0)
                {
                    // No paths given: re-read the document and run the default set.
                    var rescanned = await Classified(ct).ConfigureAwait(false);
                    if (rescanned == null)
                    {
                        return Result<FixTextOutcome>.Failure("no_document", L.T("solrivel.host.no_document"));
                    }

                    // A run with no paths prices and runs against this fresh scan, not against the
                    // one the card last showed.
                    RememberScan(rescanned);
                    wanted = _lastDefault.ToList();
                    if (wanted.Count == 0)
                    {
                        return Result<FixTextOutcome>.Failure("failed", L.T("solrivel.host.no_links"));
                    }

                    // Unchecked models in a default run the card did not price are held back
                    // unless the user is licensed.
                    var uncheckedPaths = rescanned
                        .Where(l => l.Status == "unchecked" && !string.IsNullOrEmpty(l.Path))
                        .Select(l => l.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    // Licensed() is checked last, so the license callback is called only when a
                    // refusal is otherwise due.
                    if (uncheckedPaths.Count > 0 && !_lastPlannedDefault && !Licensed())
                    {
                        return Result<FixTextOutcome>.Failure("failed", UncheckedUnpricedMessage(uncheckedPaths));
                    }
                }

                // Before anything is touched: a run priced above what the card showed is refused.
                if (PriceAboveCard(wanted))
                {
                    return Result<FixTextOutcome>.Failure("failed", L.T("solrivel.host.price_above_card"));
                }

                // FixSilently gets the same list that was priced, so what runs is exactly what was
                // checked.
                var outcome = await _queue.Run(() => ops.FixSilently(wanted), ct).ConfigureAwait(false);
                if (outcome.NoDocument)
                {
                    return Result<FixTextOutcome>.Failure("no_document", L.T("solrivel.host.no_document"));
                }
                if (outcome.NoLinks)
                {
                    return Result<FixTextOutcome>.Failure("failed", L.T("solrivel.host.no_links"));
                }
                if (outcome.Blocked)
                {
                    return Result<FixTextOutcome>.Failure("failed", L.T("solrivel.host.fix_blocked"));
                }

                return Result<FixTextOutcome>.Success(new FixTextOutcome
                {
                    Requested = outcome.Requested,
                    Fixed = outcome.Fixed,
                    Failed = outcome.Failed,
                    FirstFailedFile = outcome.FirstFailedFile ?? "",
                    TrialUsesConsumed = outcome.TrialUsesConsumed,
                    BackupSaved = outcome.BackupSaved
                });
            }
            catch (OperationCanceledException) { throw; }   // never wrapped into a Result
            catch (Exception e)
            {
                return Fail<FixTextOutcome>(e, "solrivel.host.fix_failed");
            }
        }
    }
}
