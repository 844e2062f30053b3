using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.Dwg;
using Garvavel.Core.Dwg.Engine;
using Garvavel.Core.I18n;
using Garvavel.Core.Fonts;
using Garvavel.Core.State;
using Garvavel.Revit2024.Diagnostics;
using Garvavel.Revit2024.Dwg;
using Garvavel.Revit2024.UI;

namespace Garvavel.Revit2024.Commands
{
    // The single bound on a run is xref nesting, and it is NOT a size cap: a cyclic xref
    // (A -> B -> A) recurses forever, so it is bounded by DEPTH, which is a safety
    // invariant rather than a tuning constant. 8 levels of nested xref is far beyond any
    // real drawing; hitting it terminates the chain cleanly instead of overflowing the
    // stack.
    [Transaction(TransactionMode.Manual)]
    public class FixGibberishCommand : IExternalCommand
    {
        // Depth bound for xref recursion (see note above). Not a size cap.
        private const int MaxXrefDepth = 8;

        // ExternalCommand entry point — runs the licence gate before the fix.
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
            => RunBody(commandData.Application, () => Licensing.LicenseGuard.Ensure(commandData, true, true, "Execute"));

        // Run from the Properties pane; the licence check goes through the pane variant of the gate.
        internal static Result RunFromPane(UIApplication uiApp)
            => RunBody(uiApp, () => Licensing.LicenseGuard.EnsureFromPane(true, true, "Execute"));

        private static Result RunBody(UIApplication uiApp, Func<bool> ensureLicense)
        {
            var accentTitle = $"Garvavel — {L.T("fix.title.short")}";
            GarvavelLog.Write("fix", "Execute() entered");
            var commandSw = Stopwatch.StartNew();
            if (!ensureLicense())
            {
                Telemetry.TelemetryService.Track("command_invoked", new object[] { "command", "fix_text", "success", false, "duration_ms", commandSw.ElapsedMilliseconds });
                Diag.Error("fix_text", "gate", DiagReason.TRIAL_EXPIRED);
                return Result.Cancelled;
            }

            UIDocument? uiDoc = uiApp.ActiveUIDocument;
            Document? doc = uiDoc?.Document;
            if (uiDoc == null || doc == null)
            {
                GarvavelLog.Write("fix", "no active document");
                var parent = Process.GetCurrentProcess().MainWindowHandle;
                VitDialog.Info(parent, accentTitle, L.T("common.noActiveDoc"), null, L.T("common.close"));
                return Result.Cancelled;
            }

            var provider = new RevitDwgLinkProvider(doc);
            var scanner = new DwgLinkScanner(provider);
            IReadOnlyList<DwgScanResult> all = scanner.Scan();
            GarvavelLog.Write("fix", $"scanned {all.Count} links");

            // Per-link scan diagnostic — confirms the readable/fmt classification per candidate.
            foreach (DwgScanResult scanItem in all)
                GarvavelLog.Write("fix.scan", $"path={GarvavelLog.Tok(scanItem.Link.SourcePath)} exists={scanItem.SourceExists} fmt={scanItem.Format} readable={scanItem.IsReadable}");

            // Content-based fix status for the pick dialog.
            GarvavelStateCache cache = new GarvavelStateCache();
            BackupDiscoveryService backups = new BackupDiscoveryService();
            var items = LinkSelectionBuilder.BuildFixItems(all, cache, backups);
            GarvavelLog.Write("fix", $"built {items.Count} pick items");

            if (items.Count == 0)
            {
                var parent = Process.GetCurrentProcess().MainWindowHandle;
                VitDialog.Info(parent, accentTitle, L.T("fix.noLinks"), null, L.T("common.close"));
                return Result.Cancelled;
            }

            var mainHwnd = Process.GetCurrentProcess().MainWindowHandle;
            var picked = LinkSelectionDialog.Show(items, LinkSelectionDialog.Mode.Fix, mainHwnd);
            GarvavelLog.Write("fix", $"dialog returned: selected={(picked == null ? "null" : picked.Count.ToString())}");
            if (picked == null || picked.Count == 0) return Result.Cancelled;

            var selectedScans = picked.Select(i => i.Scan).ToList();

            // PRE-FLIGHT — AutoCAD check, before ANY per-file fixing begins, so it runs exactly once.
            // Format-exact: .dxf files need no AutoCAD, so a DXF-only run is untouched.
            bool engineAlive = LocateEngineHost() != null;
            // The count only includes .dwg picks, and it only counts at all when no engine host
            // was found. For example, with no host and picks of 2 DWG and 3 DXF, the count is 2.
            // With a host present it is always 0, so the AutoCAD checks below have nothing to
            // require.
            int dwgForAccore = engineAlive ? 0 : selectedScans.Count(x => x.Format == DwgFileFormat.Dwg);
            GarvavelLog.Write("fix", $"precheck: engine={(engineAlive ? "ok" : "missing")} dwgNeedingAutoCAD={dwgForAccore}");
            AutocadMissingNotice? acadNotice = AutocadMissingNotice.Evaluate(
                dwgForAccore,
                Garvavel.Core.State.GarvavelConfig.Load().AccoreConsolePathOverride,
                DwgReverseService.ResolveAccoreConsole);
            if (acadNotice != null)
            {
                GarvavelLog.Write("fix", $"no AutoCAD found - stopped before the per-file loop ({DwgReverseService.LastResolution?.Code ?? "?"})");
                // Telemetry + a stage-precise Diag breadcrumb; file_ext-free and path-free.
                Telemetry.TelemetryService.Track("command_invoked", new object[] { "command", "fix_text", "success", false, "duration_ms", commandSw.ElapsedMilliseconds });
                Telemetry.TelemetryService.Track("fix_failed", new object[]
                {
                    "stage", "accore_missing",
                    "reason_code", "autocad_missing",
                    "session_id", DiagSession.Id
                });
                Diag.Error("fix_text", "precheck", DiagReason.AUTOCAD_MISSING);
                // Link opens the install requirements page.
                var res = new VitDialog(accentTitle)
                    .Head(acadNotice.Text)
                    .Link("לפרטים באתר", null)
                    .Primary("סגור")
                    .Show(mainHwnd);
                if (res == VitResult.Link1)
                {
                    try { Process.Start(new ProcessStartInfo(acadNotice.Url) { UseShellExecute = true }); }
                    catch (Exception ex) { GarvavelLog.Write("fix", "open requirements page failed: " + ex.GetType().Name); }
                }
                return Result.Cancelled;
            }

            // Preflight AutoCAD alert probe: an alert on the probe drawing gets an explicit
            // "Try anyway" override. The probe runs only once a real .dwg needs AutoCAD.
            AutocadAlertNotice? acadAlertNotice = AutocadAlertNotice.Evaluate(
                dwgForAccore,
                DwgReverseService.LastResolution?.Path,
                // A probe is a real out-of-process AutoCAD RUN (seconds) — the wait cursor says "the
                // program is thinking", not "frozen", for exactly that window. Restored in finally.
                accorePath =>
                {
                    var prevCursor = System.Windows.Input.Mouse.OverrideCursor;
                    System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                    try { return AccoreProbe.Run(accorePath); }
                    finally { System.Windows.Input.Mouse.OverrideCursor = prevCursor; }
                });
            // A non-null notice together with a true return means the operator overrode the alert.
            // The notice is then cleared and the run falls through to the per-file loop as if no
            // alert had been seen.
            if (acadAlertNotice != null && ShowAcadAlertDialog(accentTitle, mainHwnd, uiApp.Application, offerTryAnyway: true))
            {
                // Operator accepted "Try anyway" — proceed to the per-file loop.
                GarvavelLog.Write("fix", "AutoCAD answered an alert on the preflight probe - the user chose to try anyway");
                acadAlertNotice = null;
            }
            else if (acadAlertNotice != null)
            {
                GarvavelLog.Write("fix", "AutoCAD answered an alert on the preflight probe - stopped before the per-file loop");
                // Same stage-precise breadcrumb shape as accore_missing above.
                Telemetry.TelemetryService.Track("command_invoked", new object[] { "command", "fix_text", "success", false, "duration_ms", commandSw.ElapsedMilliseconds });
                var failProps = new List<object> { "stage", "acad_alert", "reason_code", "acad_alert", "session_id", DiagSession.Id };
                try { if (FixFailureContext.Props(Telemetry.TelemetryService.ConsentOn(), DwgReverseService.LastResolution, LogTailLines(), ReportContext.KnownSensitiveForLog()) is { } fp) failProps.AddRange(fp); } catch { }
                Telemetry.TelemetryService.Track("fix_failed", failProps.ToArray());
                Diag.Error("fix_text", "precheck", DiagReason.ACAD_ALERT);
                return Result.Cancelled;
            }

            // The pipeline runs the content gate again on its own, so the outcome can report
            // SkippedAlreadyFixed even after the dialog filtered its list.
            FixOutcome outcome = RunPipeline(uiDoc, selectedScans);
            EmitFixTelemetry("fix_text", outcome, commandSw.ElapsedMilliseconds);
            // Trial use is committed only on a run that fixed something.
            if (outcome.FixedCount > 0) Licensing.LicenseGuard.CommitTrialUse("RunBody");

            if (outcome.IsClean)
            {
                // User-facing success confirmation: a small toast that auto-dismisses
                // instead of a modal "OK" click.
                var okMsg = outcome.FixedCount > 0
                    ? $"{L.T("fix.toast.fixed.prefix")}{outcome.FixedCount}{L.T("fix.toast.fixed.mid")}{outcome.ReloadOk}"
                    : L.T("fix.toast.none");
                if (outcome.AnyBackupSaved) okMsg = $"{okMsg}\n{L.T("fix.backup.note")}";
                if (outcome.SkippedAlreadyFixed > 0)
                    okMsg = $"{okMsg}\n{L.T("fix.toast.skippedFixed.prefix")}{outcome.SkippedAlreadyFixed}{L.T("fix.toast.skippedFixed.suffix")}";
                Garvavel.Revit2024.UI.GarvavelToast.ShowSuccess(okMsg, mainHwnd, 3000);
                return Result.Succeeded;
            }

            // Whole-run AutoCAD failure (nothing fixed, the first failure an AutoCAD alert): ONE
            // dialog citing what AutoCAD said instead of N identical per-link lines in the summary.
            if (outcome.FixedCount == 0 &&
                outcome.FailCount > 0 &&
                FixErrorClassifier.ReasonCode(outcome.FirstFailureReason) == "acad_alert")
            {
                Diag.Error("fix_text", "summary", DiagReason.ACAD_ALERT);
                ShowAcadAlertDialog(accentTitle, mainHwnd, uiApp.Application, offerTryAnyway: false);
                return Result.Failed;
            }

            var sb = new StringBuilder();
            sb.AppendLine($"{L.T("fix.result.fixed.prefix")}{outcome.FixedCount}");
            if (outcome.FailCount > 0) sb.AppendLine($"{L.T("fix.result.failed.prefix")}{outcome.FailCount}");
            if (outcome.ReloadFail > 0) sb.AppendLine($"{L.T("fix.result.reloadFail.prefix")}{outcome.ReloadFail}{L.T("fix.result.reloadFail.suffix")}");
            if (outcome.FontMapError != null)
                sb.AppendLine($"{L.T("fix.result.fontmapWarn.prefix")}{outcome.FontMapError}{L.T("fix.result.fontmapWarn.suffix")}");
            if (outcome.AnyBackupSaved) sb.AppendLine(L.T("fix.backup.note"));

            string text = sb.ToString();
            if (outcome.Errors.Length > 0) text += $"\n\n{outcome.Errors}";

            // AutoCAD was resolved but the failure happened inside it: name its path and offer
            // the requirements page as a second link.
            AccoreResolution? fixLastResolution = DwgReverseService.LastResolution;
            // All four conditions must hold before the AutoCAD path is added to the text. A
            // failure caused by something other than accoreconsole never names a path. The
            // null-forgiving dereference below relies on this check.
            bool fixAccoreFailed = outcome.FailCount > 0
                && fixLastResolution != null
                && fixLastResolution.Path != null
                && FixErrorClassifier.Classify(outcome.FirstFailureReason) == FixErrorCategory.AccoreFailed;
            if (fixAccoreFailed) text += $"\n\n{L.T("fix.err.accoreFailed")}\n{fixLastResolution!.Path}";

            var summary = new VitDialog(accentTitle)
                .Head(outcome.FailCount == 0 ? L.T("fix.result.warnings") : L.T("fix.result.partial"))
                .Text(text);
            // Link order decides the result code. When FailCount > 0 the report link is Link1 and
            // the requirements link is Link2. The handlers below depend on this ordering, so keep
            // them in sync.
            if (outcome.FailCount > 0) summary.Link(L.T("report.send"), null);
            if (fixAccoreFailed) summary.Link(L.T("fix.link.requirements"), null);
            var res = summary.Primary(L.T("common.close")).Show(mainHwnd);

            if (outcome.FailCount > 0) Diag.Error("fix_text", "summary", DiagReason.FIX_LINKS_FAILED);
            if (res == VitResult.Link1 && outcome.FailCount > 0)
            {
                var reasonCode = $"{L.T("fix.report.prefill")} (fix_text, {FixErrorClassifier.ReasonCode(outcome.FirstFailureReason)})";
                try { ReportIssueCommand.Run(uiApp.Application, reasonCode, true); }
                catch (Exception ex) { GarvavelLog.Write("fix", $"report flow failed: {ex.GetType().Name}"); }
            }
            else if (res == VitResult.Link2 && fixAccoreFailed)
            {
                try { Process.Start(new ProcessStartInfo("https://install-help.example/install#requirements") { UseShellExecute = true }); }
                catch (Exception ex) { GarvavelLog.Write("fix", $"open requirements page failed: {ex.GetType().Name}"); }
            }
            // This returns Succeeded when there were no failures but there were still warnings,
            // such as reload failures or a font-map error. Those are shown in the dialog but do
            // not fail the command.
            return outcome.FailCount == 0 ? Result.Succeeded : Result.Failed;
        }

        private static void EmitFixTelemetry(string command, FixOutcome outcome, long durationMs)
        {
            // Telemetry is best-effort. Any exception is swallowed, so a reporting failure can
            // never change the command's result.
            try
            {
                // Success in telemetry is stricter than IsClean: a clean run that fixed nothing
                // counts as success=false.
                bool success = outcome.IsClean && outcome.FixedCount > 0;
                Telemetry.TelemetryService.Track("command_invoked", new object[] { "command", command, "success", success, "duration_ms", durationMs });
                string? topEntityType = outcome.TopEntityType();
                string topEntityTypeToken = topEntityType ?? "none";
                Telemetry.TelemetryService.Track("fix_completed", new object[]
                {
                    "links_fixed", outcome.FixedCount,
                    "links_failed", outcome.FailCount,
                    "entities_reversed", outcome.EntitiesReversed,
                    "top_entity_type", topEntityTypeToken,
                    "duration_ms", durationMs
                });
                if (outcome.FailCount > 0)
                {
                    var category = FixErrorClassifier.Classify(outcome.FirstFailureReason);
                    Telemetry.TelemetryService.Track("error_thrown", new object[]
                    {
                        "command", command,
                        "exception_type", FixErrorClassifier.Code(category),
                        "reason_code", FixErrorClassifier.ReasonCode(outcome.FirstFailureReason)
                    });
                    // Same stage-precise breadcrumb as the acad_alert early-return, with the
                    // failure category as the stage.
                    var fpProps = new List<object> { "stage", FixErrorClassifier.Code(category), "reason_code", FixErrorClassifier.ReasonCode(outcome.FirstFailureReason), "session_id", DiagSession.Id };
                    try { if (FixFailureContext.Props(Telemetry.TelemetryService.ConsentOn(), DwgReverseService.LastResolution, LogTailLines(), ReportContext.KnownSensitiveForLog()) is { } fp) fpProps.AddRange(fp); } catch { }
                    Telemetry.TelemetryService.Track("fix_failed", fpProps.ToArray());
                }
            }
            catch { }
        }

        // Modal "AutoCAD alert — fix aborted" dialog. "Try anyway" (only offered on the preflight
        // probe) is the explicit operator override. Link1 opens the AutoCAD requirements page,
        // Link2 the standard report loop.
        // Returns true ONLY when the operator chose "Try anyway".
        private static bool ShowAcadAlertDialog(string title, nint revitHandle, Autodesk.Revit.ApplicationServices.Application? app, bool offerTryAnyway = false)
        {
            var dialog = new VitDialog(title)
                .Head("AutoCAD נמצא במחשב אבל עוד לא הופעל. פתח את AutoCAD פעם אחת, התחבר או התחל ניסיון עד שנפתח שרטוט ריק, ואז הרץ שוב תיקון טקסט.")
                .Link("לפרטים באתר", null)
                .Link("דיווח תקלה", null);
            // When "Try anyway" is offered, Close is the default button. Pressing Enter therefore
            // cancels the fix and does not go ahead with it.
            var res = (offerTryAnyway
                ? dialog.Primary("נסה בכל זאת").Secondary("סגור").DefaultSecondary()
                : dialog.Primary("סגור")).Show(revitHandle);
            // Only Primary in the Try-anyway variant returns true. In the close-only variant
            // Primary means Close, so it falls through to false.
            if (offerTryAnyway && res == VitResult.Primary)
                return true;
            if (res == VitResult.Link1)
            {
                try { Process.Start(new ProcessStartInfo("https://install-help.example/install#requirements") { UseShellExecute = true }); }
                catch (Exception ex) { GarvavelLog.Write("fix", "open requirements page failed: " + ex.GetType().Name); }
            }
            else if (res == VitResult.Link2)
            {
                try { ReportIssueCommand.Run(app, $"{L.T("fix.report.prefill")} (fix_text, acad_alert)", true); }
                catch (Exception ex) { GarvavelLog.Write("fix", "report flow failed: " + ex.GetType().Name); }
            }
            return false;
        }

        // Last 400 lines of the log — the tail payload for fix_failed. Best-effort: a read
        // failure (a concurrent log rotation, a held file) must not break the failure path.
        private static string[] LogTailLines()
        {
            try
            {
                var lines = File.ReadAllLines(GarvavelLog.LogPath);
                // This keeps the last 400 lines. With 1000 lines it skips 600. With fewer than 400
                // lines the Max clamps the skip to 0 and all lines are kept.
                return lines.Skip(Math.Max(0, lines.Length - 400)).ToArray();
            }
            catch { return Array.Empty<string>(); }
        }

        // ─────────────────────────────────────────────────────────────────────
        // PUBLIC: silent fix for a LIST of scanned paths, with no licence prompt
        // and no pick dialog.
        //
        // RunSilently re-scans the Revit doc, filters to the requested paths that are
        // still readable + still need fixing, then runs the SAME pipeline body
        // (RunPipeline) the interactive Execute uses.
        // ─────────────────────────────────────────────────────────────────────
        public static FixOutcome RunSilently(UIDocument? uiDoc, IReadOnlyList<string>? paths)
        {
            FixOutcome outcome = new();
            if (uiDoc == null || uiDoc.Document == null || paths == null || paths.Count == 0)
            {
                GarvavelLog.Write("fix.silent", "no doc or no paths — skipping");
                return outcome;
            }

            Document doc = uiDoc.Document;
            GarvavelLog.Write("fix.silent", $"requested paths: {paths.Count}");

            var provider = new RevitDwgLinkProvider(doc);
            var scanner = new DwgLinkScanner(provider);
            IReadOnlyList<DwgScanResult> all = scanner.Scan();

            // Case-insensitive set for the path filter.
            var requested = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
            // The filter compares against the exact SourcePath strings that were requested,
            // ignoring case. A requested path that no longer matches any scanned link is dropped
            // without a message. Only the count log reveals it.
            var selectedScans = all
                .Where(s => s.Link.SourcePath != null
                         && requested.Contains(s.Link.SourcePath)
                         && s.IsReadable
                         && (s.Format == DwgFileFormat.Dxf || s.Format == DwgFileFormat.Dwg))
                .ToList();

            GarvavelLog.Write("fix.silent", $"resolved {selectedScans.Count}/{paths.Count} requested paths to readable scans");
            if (selectedScans.Count == 0)
                Diag.Error("fix_text", "precheck", DiagReason.NO_DRAWINGS);

            // Content-gate under silent too: the same check the ExternalCommand flow applies.
            var silentCache = new GarvavelStateCache();
            var silentBackups = new BackupDiscoveryService();
            // Content-gating here as well as in RunPipeline means an all-fixed request returns an
            // empty outcome early. In that case SkippedAlreadyFixed stays 0, unlike on the
            // interactive path.
            selectedScans = selectedScans
                .Where(s => !FixStatusEvaluator.IsCurrentlyFixed(s.Link.SourcePath!, silentCache, silentBackups))
                .ToList();
            GarvavelLog.Write("fix.silent", $"after content-gate: {selectedScans.Count} still need fixing");
            if (selectedScans.Count == 0) return outcome;

            return RunPipeline(uiDoc, selectedScans);
        }

        // ─────────────────────────────────────────────────────────────────────
        // SHARED PIPELINE BODY — the per-file fix loop both Execute (after the
        // user picks files in the dialog) and RunSilently run identically.
        // Returns a FixOutcome whose IsClean drives the caller's success/failure
        // messaging path. A single bad file does not abort the batch.
        // ─────────────────────────────────────────────────────────────────────
        private static FixOutcome RunPipeline(UIDocument uiDoc, IReadOnlyList<DwgScanResult> selectedScans)
        {
            Document doc = uiDoc.Document;
            FixOutcome outcome = new();

            // Defensive content check at fix time: links already fixed are skipped and counted,
            // so Execute + RunSilently share one defense.
            var cache = new GarvavelStateCache();
            var backups = new BackupDiscoveryService();
            var filteredScans = new List<DwgScanResult>(selectedScans.Count);
            foreach (var s in selectedScans)
            {
                // Links with a null SourcePath are not gated here. They pass through and are
                // skipped later in the loop.
                if (s.Link.SourcePath != null && FixStatusEvaluator.IsCurrentlyFixed(s.Link.SourcePath, cache, backups))
                {
                    GarvavelLog.Write("fix.skip", $"already fixed (content) — path={GarvavelLog.Tok(s.Link.SourcePath)}");
                    outcome.SkippedAlreadyFixed++;
                    continue;
                }
                filteredScans.Add(s);
            }
            selectedScans = filteredScans;
            if (selectedScans.Count == 0) return outcome;

            // PRE-FLIGHT: ensure our custom Hebrew font is mapped FIRST. (Detected families are
            // registered AFTER reversing, see below.)
            ApplyBlanketFontMap(out string? fontMapError);
            outcome.FontMapError = fontMapError;

            // BACKUP-ON-WRITE: move the originals of the referenced shx fonts into the archive
            // BEFORE the reverse loop.
            var shxArchive = new ShxArchiveService();
            // SHX originals are archived before any reversal starts. If a move fails it is counted
            // as an error line, but the reversal still goes ahead.
            IReadOnlyList<ShxArchiveEntry> shxArchiveResults = shxArchive.Move(selectedScans);
            int shxArchiveFails = 0;
            foreach (var se in shxArchiveResults)
            {
                if (se.Status == ShxArchiveStatus.MoveFailed)
                {
                    shxArchiveFails++;
                    GarvavelLog.Write("fix.shx.archive.fail", $"src={GarvavelLog.Tok(se.SourcePath)} dst={GarvavelLog.Tok(se.ArchivePath)}: {se.Error}");
                }
            }
            if (shxArchiveFails > 0)
                outcome.Errors.AppendLine($"{L.T("fix.err.shxArchive.prefix")}{shxArchiveFails}{L.T("fix.err.shxArchive.suffix")}");

            // The anchor-preserving reversal and the optional English restyle, gated on the
            // .shx stems the font map resolves to the Hebrew visual family.
            GarvavelConfig activeConfig = GarvavelConfig.Load();
            // This must be read after ApplyBlanketFontMap so that the restyle gate sees the
            // entries the blanket map just wrote.
            IReadOnlyCollection<string> visualMappedShxStems = ReadVisualMappedFontStems();
            DxfTextReverser dxfReverser = new(
                activeConfig.AnchorPreservingFix,
                activeConfig.EnglishRestyle,
                visualMappedShxStems);

            // Resolve the accoreconsole.exe path UP-FRONT; with neither an engine host nor AutoCAD,
            // each DWG fails cleanly per-file with the "not found" summary line.
            string? accore = DwgReverseService.ResolveAccoreConsole(activeConfig.AccoreConsolePathOverride);
            // A null reverser is allowed. DWG files then fail one by one in the loop, while DXF
            // files still go through the text reverser.
            IDwgReverser? dwgService = CreateDwgReverser(uiDoc, accore, activeConfig, dxfReverser);

            // Top-level links fixed in this run — the reload targets.
            var reloadTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Every xref path discovered during the DWG reverse phase; each is processed
            // immediately after its parent to avoid a second full file-scan pass.
            var processedXrefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var detectedFonts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // The union of Hebrew-evidence .shx stems from SUCCESSFULLY-reversed drawings.
            var evidenceFontStems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (DwgScanResult scan in selectedScans)
            {
                string? path = scan.Link.SourcePath;
                if (path == null) continue;
                // A drawing already handled as an xref of an earlier parent in this run is not
                // reversed a second time as a top-level link.
                if (processedXrefs.Contains(path))
                {
                    GarvavelLog.Write("fix.skip", $"already handled as xref — path={GarvavelLog.Tok(path)}");
                    continue;
                }
                if (scan.Format == DwgFileFormat.Dxf)
                {
                    GarvavelLog.Write("fix.dxf.start", $"path={GarvavelLog.Tok(path)}");
                    DxfReverseResult result = dxfReverser.Reverse(path);
                    GarvavelLog.Write("fix.dxf.result",
                        $"success={result.Success} reversed={result.Reversed} backup={GarvavelLog.Tok(result.BackupPath)} err={result.Error ?? "(none)"}");
                    if (result.Success)
                    {
                        outcome.FixedCount++;
                        outcome.Accumulate(result.Reversed, result.ReversedByEntityType);
                        cache.Record(path, result.BackupPath, "DXF");
                        // Only top-level links become reload targets. Fixed xrefs are not added,
                        // because Revit reloads them through their parent link.
                        reloadTargets.Add(path);
                        if (result.BackupPath != null) outcome.AnyBackupSaved = true;
                        foreach (string hebrewStem in result.HebrewEvidenceFontStems) evidenceFontStems.Add(hebrewStem);
                    }
                    else
                    {
                        outcome.FailCount++;
                        outcome.NoteFailure(result.Error);
                        outcome.Errors.AppendLine("  ✗ " + Path.GetFileName(path) + FailureSuffix(result.Error));
                        Diag.Error("fix_text", "dxf", DiagReason.DXF_REVERSE_FAILED);
                    }
                }
                else if (scan.Format == DwgFileFormat.Dwg)
                {
                    // This is reached only when neither an engine host nor accoreconsole resolved.
                    // Every DWG in the batch then fails with the same named reason.
                    if (dwgService == null)
                    {
                        // No DWG engine and no accoreconsole — the file fails with a named reason.
                        GarvavelLog.Write("fix.dwg.skip", $"path={GarvavelLog.Tok(path)} — no DWG engine and no accoreconsole");
                        outcome.FailCount++;
                        outcome.NoteFailure($"accoreconsole.exe not found [{DwgReverseService.LastResolution?.Code ?? "none"}]");
                        outcome.Errors.AppendLine("  ✗ " + Path.GetFileName(path) + L.T("fix.err.noAccore.suffix"));
                        Diag.Error("fix_text", "dwg", AccoreReason(DwgReverseService.LastResolution?.Code));
                        continue;
                    }

                    // Reverse each DWG individually within the same batch.
                    GarvavelLog.Write("fix.dwg.start", $"path={GarvavelLog.Tok(path)}");
                    DwgReverseResult result = dwgService.Reverse(path);
                    GarvavelLog.Write("fix.dwg.result",
                        $"success={result.Success} reversed={result.Reversed} backup={GarvavelLog.Tok(result.BackupPath)} dataLoss={result.DataLossDetected} err={result.Error ?? "(none)"}");

                    if (result.Success)
                    {
                        outcome.FixedCount++;
                        outcome.Accumulate(result.Reversed, null);
                        cache.Record(path, result.BackupPath, "DWG");
                        reloadTargets.Add(path);
                        foreach (string shx in result.ShxFonts) detectedFonts.Add(shx);
                        foreach (string hebrewStem in result.HebrewEvidenceFontStems) evidenceFontStems.Add(hebrewStem);
                        if (result.BackupPath != null) outcome.AnyBackupSaved = true;
                        if (result.DataLossDetected) outcome.AnyDataLoss = true;

                        // Process nested xrefs: only not-yet-fixed, supported files.
                        FixXrefs(result.XrefPaths, dwgService, dxfReverser, cache, backups, processedXrefs, outcome, detectedFonts, evidenceFontStems);
                    }
                    else
                    {
                        outcome.FailCount++;
                        outcome.NoteFailure(result.Error);
                        outcome.Errors.AppendLine("  ✗ " + Path.GetFileName(path) + FailureSuffix(result.Error));
                        Diag.Error("fix_text", "dwg", ReasonOf(result.Error));
                    }
                }
            }

            // POST-FIX: register .shx stems found in REVERSED drawings + the Hebrew evidence
            // stems into the font map.
            if (detectedFonts.Count > 0 || evidenceFontStems.Count > 0) ApplyDetectedFontMap(detectedFonts, evidenceFontStems);

            if (reloadTargets.Count > 0)
            {
                // The refresh is tried only when something was reloaded. A refresh exception is
                // logged and does not affect the outcome counts.
                ReloadCadLinks(doc, reloadTargets, out int rOk, out int rFail);
                outcome.ReloadOk = rOk;
                outcome.ReloadFail = rFail;

                try
                {
                    uiDoc.RefreshActiveView();
                    GarvavelLog.Write("fix.refresh", $"RefreshActiveView OK (reloaded ok={rOk} fail={rFail})");
                }
                catch (Exception ex)
                {
                    GarvavelLog.Exception("fix.refresh", ex);
                }
            }

            return outcome;
        }

        // Resolved from the ASSEMBLY's own Location, so the engine host is located from the
        // add-in's own folder.
        private static string? AddinDir()
        {
            try { return Path.GetDirectoryName(typeof(FixGibberishCommand).Assembly.Location); }
            catch (Exception ex) { GarvavelLog.Exception("fix.dwg.engine", ex); return null; }
        }

        private static string? LocateEngineHost() => Garvavel.Core.Dwg.Engine.EngineHostClient.Locate(AddinDir());

        // Builds the DWG reverser from the engine host and/or accoreconsole; the AutoCAD fallback
        // is guarded by the alert probe below.
        private static IDwgReverser? CreateDwgReverser(UIDocument? uiDoc, string? accore, GarvavelConfig config, DxfTextReverser dxfReverser)
        {
            string? host = LocateEngineHost();
            var choice = DwgReverserFactory.Create(
                accore, host, dxfReverser, null,
                AcadAlertProbeOnFallback);
            GarvavelLog.Write("fix.dwg.engine", $"{choice.Kind} engineHost={(host != null ? "ok" : "missing")} accore={(accore != null ? "ok" : "missing")}" +
                $" engineFallback={choice.EngineHasFallback}");
            return choice.Reverser;
        }

        // Guard for the engine fallback: an AutoCAD that answers with an alert refuses the
        // fallback for this run. A probe is a real out-of-process AutoCAD run (seconds) — the
        // wait cursor says "the program is thinking", not "frozen", for exactly that window.
        private static bool AcadAlertProbeOnFallback(string accorePath)
        {
            var prevCursor = System.Windows.Input.Mouse.OverrideCursor;
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                bool isAlert = AccoreProbe.Run(accorePath).IsAlert;
                GarvavelLog.Write("fix", "A/982 probe on the first engine fallback: " + (isAlert
                    ? "AutoCAD answered an alert - the fallback is refused for this run"
                    : "no alert"));
                return isAlert;
            }
            finally { System.Windows.Input.Mouse.OverrideCursor = prevCursor; }
        }

        // Recursively process xref paths discovered within a DWG. Handles both reverse types.
        // MaxXrefDepth (defined above) bounds recursion against cyclic xref chains (A→B→A).
        private static void FixXrefs(
            IReadOnlyList<string> xrefPaths,
            IDwgReverser? dwgService,
            DxfTextReverser dxfReverser,
            GarvavelStateCache cache,
            BackupDiscoveryService backups,
            HashSet<string> processedXrefs,
            FixOutcome outcome,
            HashSet<string> detectedFonts,
            HashSet<string> evidenceFontStems,
            int depth = 0)
        {
            foreach (string xref in xrefPaths)
            {
                // Adding to processedXrefs before the content gate marks already-fixed xrefs as
                // seen. A later reference to the same path is then skipped without checking again.
                if (!processedXrefs.Add(xref)) continue;

                // CONTENT gate: an xref whose content is already fixed is skipped.
                if (FixStatusEvaluator.IsCurrentlyFixed(xref, cache, backups))
                {
                    GarvavelLog.Write("fix.xref.skip", $"already fixed (content) — xref={GarvavelLog.Tok(xref)}");
                    continue;
                }

                // Determine xref format from extension; skip DWG xrefs silently when there is no reverser.
                bool isXrefDxf = string.Equals(Path.GetExtension(xref), ".dxf", StringComparison.OrdinalIgnoreCase);
                // Any extension other than .dxf is treated as DWG. Without a reverser such xrefs
                // are skipped with no error line and no failure count.
                if (!isXrefDxf && dwgService == null)
                {
                    continue;
                }

                GarvavelLog.Write("fix.xref.start", $"(depth {depth}) xref={GarvavelLog.Tok(xref)}");

                bool   ok;
                int    n;
                string? backup;
                string? xrefError;
                IReadOnlyList<string> xrefNested = Array.Empty<string>();

                if (isXrefDxf)
                {
                    DxfReverseResult xrefResult = dxfReverser.Reverse(xref);
                    ok = xrefResult.Success;
                    n = xrefResult.Reversed;
                    backup = xrefResult.BackupPath;
                    xrefError = xrefResult.Error;
                    foreach (string hebrewStem in xrefResult.HebrewEvidenceFontStems) evidenceFontStems.Add(hebrewStem);
                }
                else
                {
                    DwgReverseResult xrefResult = dwgService!.Reverse(xref);
                    ok = xrefResult.Success;
                    n = xrefResult.Reversed;
                    backup = xrefResult.BackupPath;
                    xrefError = xrefResult.Error;
                    foreach (string shx in xrefResult.ShxFonts) detectedFonts.Add(shx);
                    foreach (string hebrewStem in xrefResult.HebrewEvidenceFontStems) evidenceFontStems.Add(hebrewStem);
                    xrefNested = xrefResult.XrefPaths;
                }

                GarvavelLog.Write("fix.xref.result",
                    $"xref={GarvavelLog.Tok(xref)} success={ok} reversed={n} err={xrefError ?? "(none)"}");

                if (ok)
                {
                    outcome.FixedCount++;
                    outcome.Accumulate(n, null);
                    cache.Record(xref, backup, isXrefDxf ? "DXF" : "DWG");

                    // Recurse into nested xrefs discovered inside this xref
                    if (xrefNested.Count > 0 && depth + 1 < MaxXrefDepth)
                        FixXrefs(xrefNested, dwgService, dxfReverser, cache, backups, processedXrefs, outcome, detectedFonts, evidenceFontStems, depth + 1);
                }
                else
                {
                    // A failed xref adds an error line but does not increment FailCount or call
                    // NoteFailure. Xref failures therefore never make the outcome unclean on their
                    // own.
                    outcome.Errors.AppendLine("  ⚠ xref " + Path.GetFileName(xref) + L.T("fix.err.fileGeneric"));
                    Diag.Error("fix_text", "xref", DiagReason.LINK_XREF_UNREADABLE);
                }
            }
        }

        private static string FailureSuffix(string? error)
        {
            return FixFailureText.Suffix(error);
        }

        private static DiagReason ReasonOf(string? error)
        {
            try
            {
                string code = FixErrorClassifier.ReasonCode(error);
                // Codes not known to DiagReasonExt map to UNKNOWN. The catch also turns any parse
                // exception into UNKNOWN, so this method never throws.
                return Garvavel.Core.Diagnostics.DiagReasonExt.IsKnown(code)
                    ? (DiagReason)Enum.Parse(typeof(DiagReason), code)
                    : DiagReason.UNKNOWN;
            }
            catch { return DiagReason.UNKNOWN; }
        }

        // Accore resolution code → stage-precise DiagReason. Each refusal is NAMED
        // (TrueView bootstrapper / stale registry entry / invalid override path) instead of collapsing
        // to DWG_NOT_CONFIGURED.
        private static DiagReason AccoreReason(string? resolutionCode)
        {
            switch (resolutionCode)
            {
                case "trueview_only": return DiagReason.ACCORE_TRUEVIEW_BOOTSTRAPPER;
                case "stale_registry": return DiagReason.ACCORE_REGISTRY_PATH_MISSING;
                case "override_invalid": return DiagReason.ACCORE_OVERRIDE_PATH_INVALID;
                default: return DiagReason.DWG_NOT_CONFIGURED;
            }
        }

        // ─────────────────────────────────────────────────────────────────────
        // BLANKET font map: every known font recommendation is written to the
        // font map before any drawing is reversed.
        // ─────────────────────────────────────────────────────────────────────
        private static Garvavel.Core.Fonts.ApplyResult? ApplyBlanketFontMap(out string? error)
        {
            error = null;
            try
            {
                var catalog = new FontRecommender();
                IReadOnlyList<FontRecommendation> all = catalog.AllKnown();
                string mapPath = ShxFontMapWriter.DefaultMapPath();
                var writer = new ShxFontMapWriter();
                return writer.Apply(mapPath, all);
            }
            catch (Exception ex)
            {
                // Only the exception message is kept. It becomes the font-map warning in the
                // summary, and the run continues without the blanket map.
                error = ex.Message;
                Diag.Error("fix_text", "fontmap", DiagReason.ENSUREFONTMAP_WRITE_FAILED, ex);
                return null;
            }
        }

        // Per-run detected-family registration: first repairs the managed zone of the font map,
        // then maps each .shx font found in a reversed drawing and each Hebrew-evidence stem.
        private static void ApplyDetectedFontMap(IEnumerable<string> detectedFonts, IEnumerable<string> evidenceFontStems)
        {
            try
            {
                string mapPath = ShxFontMapWriter.DefaultMapPath();
                var writer = new ShxFontMapWriter();

                // Remove managed entries for stems that carry no Hebrew evidence. Idempotent
                // (absent keys no-op).
                var greedyRepair = writer.RemoveManagedEntries(mapPath, GreedyEraZeroEvidenceKeys);
                if (greedyRepair.FileWritten)
                {
                    int removed = 0;
                    foreach (var e in greedyRepair.Entries)
                        if (e.Status == ApplyEntryStatus.Removed) removed++;
                    GarvavelLog.Write("fix.fontmap.repair",
                        $"removed {removed} greedy-era zero-evidence managed entr(y/ies)");
                }

                // Remove managed entries for stems that name a TrueType typeface rather than an
                // SHX reverser. Same idempotency contract as above.
                var ttfRepair = writer.RemoveManagedEntries(mapPath, TtfEvidencePoisonKeys);
                if (ttfRepair.FileWritten)
                {
                    int removedTtf = 0;
                    foreach (var e in ttfRepair.Entries)
                        if (e.Status == ApplyEntryStatus.Removed) removedTtf++;
                    GarvavelLog.Write("fix.fontmap.repair",
                        $"removed {removedTtf} TTF-evidence poison entr(y/ies) (arial)");
                }

                var catalog = new FontRecommender();
                var registrarDetected = new List<FontRecommendation>();
                registrarDetected.AddRange(catalog.RecommendForDetected(detectedFonts));
                registrarDetected.AddRange(catalog.RecommendForEvidence(evidenceFontStems));
                // If there are no recommendations, the font map is not rewritten, although the
                // repair passes above may already have changed it.
                if (registrarDetected.Count == 0)
                    return;

                Garvavel.Core.Fonts.ApplyResult r = writer.Apply(mapPath, registrarDetected);
                GarvavelLog.Write("fix.fontmap.detected",
                    $"covered {registrarDetected.Count} font(s) (latin+evidence); written={r.FileWritten}");
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("fix.fontmap.detected", ex);
                Diag.Error("fix_text", "fontmap", DiagReason.ENSUREFONTMAP_DETECTED_FAILED, ex);
            }
        }

        // Lowercased .shx stems whose managed font-map entry points at the Hebrew visual family —
        // the gate set for the English restyle. A read failure yields an empty set.
        private static IReadOnlyCollection<string> ReadVisualMappedFontStems()
        {
            try
            {
                var writer = new ShxFontMapWriter();
                ShxFontMap map = writer.Read(ShxFontMapWriter.DefaultMapPath());
                var stems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, string> entry in map.ManagedEntries)
                {
                    if (!string.Equals(entry.Value, "Garvavel Hebrew Visual", StringComparison.OrdinalIgnoreCase))
                        continue;
                    string stem = Path.GetFileNameWithoutExtension(entry.Key.Trim());
                    // Keys are trimmed and the extension is stripped before lowercasing. For
                    // example, " Hebrew.SHX" becomes "hebrew". A key that reduces to an empty stem
                    // is dropped.
                    if (stem.Length > 0) stems.Add(stem.ToLowerInvariant());
                }
                return stems;
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("fix.fontmap.visualMapped", ex);
                Diag.Error("fix_text", "fontmap", DiagReason.ENSUREFONTMAP_READ_FAILED, ex);
                return Array.Empty<string>();
            }
        }

        // Reloads every CAD link type whose on-disk path is among the fixed paths, one
        // transaction per link type.
        private static void ReloadCadLinks(
            Document doc,
            HashSet<string> targetPaths,
            out int ok,
            out int fail)
        {
            ok = 0;
            fail = 0;
            GarvavelLog.Write("reload.begin", $"targets: {targetPaths.Count}");
            foreach (string target in targetPaths)
                GarvavelLog.Write("reload.target", $"path={GarvavelLog.Tok(target)}");

            // A set of type ids ensures that a type shared by several import instances is reloaded
            // only once.
            var typeIds = new HashSet<ElementId>();
            var imports = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance));
            int importCount = 0;
            int matchedCount = 0;
            foreach (ImportInstance import in imports)
            {
                importCount++;
                if (doc.GetElement(import.GetTypeId()) is not CADLinkType cadType) continue;

                string? linkPath = TryResolvePath(cadType);
                if (linkPath == null) continue;

                // The match is a case-insensitive exact string comparison with the fixed paths. A
                // path that Revit renders differently, for example relative or via another drive
                // letter, will not be reloaded.
                bool matched = targetPaths.Contains(linkPath);
                GarvavelLog.Write("reload.scan", $"import id={import.Id.Value} typeId={cadType.Id.Value} path={GarvavelLog.Tok(linkPath)} matched={matched}");
                if (!matched) continue;

                matchedCount++;
                typeIds.Add(cadType.Id);
            }
            GarvavelLog.Write("reload.scan.summary", $"imports={importCount} matched={matchedCount} uniqueTypes={typeIds.Count}");

            foreach (ElementId typeId in typeIds)
            {
                if (doc.GetElement(typeId) is not CADLinkType linkType)
                {
                    GarvavelLog.Write("reload.skip.gone", $"typeId={typeId.Value} no longer resolves to CADLinkType");
                    Diag.Error("fix_text", "reload", DiagReason.RELOAD_TYPE_GONE);
                    continue;
                }

                // Each link type gets its own transaction, so a failed reload or commit for one
                // type does not roll back the types already reloaded.
                using (var tx = new Transaction(doc, "Garvavel reload " + linkType.Name))
                {
                    try
                    {
                        if (tx.Start() != TransactionStatus.Started)
                        {
                            GarvavelLog.Write("reload.tx.start.fail", $"typeId={typeId.Value} could not start transaction");
                            Diag.Error("fix_text", "reload", DiagReason.RELOAD_TX_START_FAILED);
                            fail++;
                            continue;
                        }

                        linkType.Reload();
                        TransactionStatus status = tx.Commit();
                        if (status == TransactionStatus.Committed)
                        {
                            GarvavelLog.Write("reload.ok", $"typeId={typeId.Value} name={GarvavelLog.Tok(linkType.Name)}");
                            ok++;
                        }
                        else
                        {
                            GarvavelLog.Write("reload.commit.fail", $"typeId={typeId.Value} status={status}");
                            Diag.Error("fix_text", "reload", DiagReason.RELOAD_COMMIT_FAILED);
                            fail++;
                        }
                    }
                    catch (Exception ex)
                    {
                        GarvavelLog.Write("reload.fail", $"typeId={typeId.Value} name={GarvavelLog.Tok(linkType.Name)} {ex.GetType().Name}: {ex.Message}");
                        Diag.Error("fix_text", "reload", DiagReason.RELOAD_FAILED, ex);
                        // Rollback is attempted only while the transaction is still open. A
                        // failure during rollback is recorded but does not replace the reload
                        // failure that is counted.
                        if (tx.HasStarted() && !tx.HasEnded())
                        {
                            try { tx.RollBack(); }
                            catch (Exception rollbackEx) { Diag.Error("fix_text", "reload", DiagReason.RELOAD_ROLLBACK_FAILED, rollbackEx); }
                        }
                        fail++;
                    }
                }
            }
        }

        // Resolve a CADLinkType back to its on-disk path. Null when Revit can't produce one
        // (unsaved doc, GUID-tagged imports, etc.).
        private static string? TryResolvePath(CADLinkType cadType)
        {
            try
            {
                ExternalFileReference? efr = cadType.GetExternalFileReference();
                if (efr == null) return null;

                ModelPath mp = efr.GetAbsolutePath();
                // An empty ModelPath is treated the same as no reference, so the type is left out
                // of the reload match.
                if (mp == null || mp.Empty) return null;

                return ModelPathUtils.ConvertModelPathToUserVisiblePath(mp);
            }
            catch (Exception ex)
            {
                Diag.Error("fix_text", "scan", DiagReason.CAD_PATH_UNRESOLVED, ex);
                return null;
            }
        }

        // Managed font-map keys that carry no Hebrew evidence and are removed on every run.
        private static readonly string[] GreedyEraZeroEvidenceKeys = { "0-simplex.shx", "0-techno.shx", "bigfont.shx", "ltypeshp.shx", "txtn.shx" };

        // Managed font-map keys that name a TrueType typeface rather than an SHX reverser.
        private static readonly string[] TtfEvidencePoisonKeys = { "arial.shx" };
    }
}
