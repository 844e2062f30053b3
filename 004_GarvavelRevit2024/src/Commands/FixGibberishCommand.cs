using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Garvavel.Core.Dwg;
using Garvavel.Core.Fonts;
using Garvavel.Core.State;
using Garvavel.Revit2024.Dwg;
using Garvavel.Revit2024.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Garvavel.Revit2024.Commands
{
    /// <summary>
    /// Garvavel — Fix Gibberish command for Revit 2024.
    ///
    /// Runs the repair pipeline against the CAD links the user selects in
    /// the active document:
    ///
    ///   1. Scan CAD links (RevitDwgLinkProvider).
    ///   2. Refresh the SHX font map and archive the SHX payloads.
    ///   3. Reverse the text of each selected DXF (DxfTextReverser) or DWG
    ///      (the DWG reverser), then its nested xrefs.
    ///   4. Reload each affected CADLinkType inside its own transaction so
    ///      Revit picks up the new bytes without restart.
    ///
    /// Failure mode: every leg is wrapped in try/catch — a single bad
    /// link or unreadable file never bubbles up to Revit's command
    /// handler. The user sees a summary of what succeeded plus a count
    /// of what failed.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class FixGibberishCommand : IExternalCommand
    {
        private const int MaxXrefDepth = 8;

        private static readonly string[] GreedyEraZeroEvidenceKeys = { "0-simplex.shx", "0-techno.shx", "bigfont.shx", "ltypeshp.shx", "txtn.shx" };
        private static readonly string[] TtfEvidencePoisonKeys = { "arial.shx" };

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
            => RunBody(commandData.Application, () => Licensing.LicenseGuard.Ensure(commandData, true, true, "Execute"));

        /// <summary>
        /// Pane-button entry: same body as Execute, guarded by EnsureFromPane.
        /// Returns the Revit Result.
        /// </summary>
        internal static Result RunFromPane(UIApplication uiApp)
            => RunBody(uiApp, () => Licensing.LicenseGuard.EnsureFromPane(true, true, "Execute"));

        private static Result RunBody(UIApplication uiApp, Func<bool> ensureLicense)
        {
            var title = "Garvavel — " + Garvavel.Core.I18n.L.T("fix.title.short");
            GarvavelLog.Write("fix", "Execute() entered");
            var sw = Stopwatch.StartNew();
            // The license check runs before any document access, so a blocked run records only the
            // gate event and returns Cancelled.
            if (!ensureLicense())
            {
                Telemetry.TelemetryService.Track("command_invoked",
                    "command", "fix_text", "success", false, "duration_ms", sw.ElapsedMilliseconds);
                Garvavel.Core.Diagnostics.Diag.Error("fix_text", "gate", Garvavel.Core.Diagnostics.DiagReason.license_denied);
                return Result.Cancelled;
            }

            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Document doc = uiDoc?.Document;
            // A null UI document and a null document are checked together, because either one
            // makes the scan impossible.
            if (uiDoc == null || doc == null)
            {
                GarvavelLog.Write("fix", "no active document");
                VitDialog.Info(Process.GetCurrentProcess().MainWindowHandle, title,
                    Garvavel.Core.I18n.L.T("common.noActiveDoc"), null, Garvavel.Core.I18n.L.T("common.close"));
                return Result.Cancelled;
            }

            // ── Scan ────────────────────────────────────────────────────
            var provider = new RevitDwgLinkProvider(doc);
            var scanner = new DwgLinkScanner(provider);
            IReadOnlyList<DwgScanResult> allScans = scanner.Scan();
            GarvavelLog.Write("fix", $"scanned {allScans.Count} links");
            foreach (var x in allScans)
                GarvavelLog.Write("fix.scan", $"path={GarvavelLog.Tok(x.Link.SourcePath)} exists={x.SourceExists} fmt={x.Format} readable={x.IsReadable}");

            // FIX dialog items are built with the SAME cache+backup predicate
            // RunPipeline uses.
            var pickCache = new GarvavelStateCache(configDir: null);
            // The same cache and backup predicate as RunPipeline is used, so the dialog and the
            // pipeline agree on which links are already fixed.
            var pickBackups = new BackupDiscoveryService();
            var pickItems = LinkSelectionBuilder.BuildFixItems(allScans, pickCache, pickBackups);
            GarvavelLog.Write("fix", $"built {pickItems.Count} pick items");

            if (pickItems.Count == 0)
            {
                VitDialog.Info(Process.GetCurrentProcess().MainWindowHandle, title,
                    Garvavel.Core.I18n.L.T("fix.noLinks"), null, Garvavel.Core.I18n.L.T("common.close"));
                return Result.Cancelled;
            }

            // ── Select ──────────────────────────────────────────────────
            var hwnd = Process.GetCurrentProcess().MainWindowHandle;
            var picked = LinkSelectionDialog.Show(pickItems, LinkSelectionDialog.Mode.Fix, hwnd);
            GarvavelLog.Write("fix", "dialog returned: selected=" + (picked == null ? "null" : picked.Count.ToString()));
            // A null result means the dialog was dismissed; an empty list means nothing was
            // picked. Both cancel the command without changing anything.
            if (picked == null || picked.Count == 0) return Result.Cancelled;

            var selectedScans = picked.Select(i => i.Scan).ToList();

            // ── Pre-check: is AutoCAD present at all? (stop BEFORE any link) ──
            // Only DWG links need AutoCAD, and none do when the engine host is available.
            bool engineAvailable = LocateEngineHost() != null;
            // When the engine host is found, no DWG is counted as needing AutoCAD, so both the
            // missing notice and the alert probe below are skipped. This count is also what lets
            // them stop the run before any file is changed.
            int dwgNeedingAutoCad = engineAvailable
                ? 0
                : selectedScans.Count(x => x.Format == DwgFileFormat.Dwg);
            GarvavelLog.Write("fix", "precheck: engine=" + (engineAvailable ? "ok" : "missing")
                + " dwgNeedingAutoCAD=" + dwgNeedingAutoCad);
            // Resolving the console here also fills DwgReverseService.LastResolution, which the
            // log line below and the alert preflight read.
            var missing = AutocadMissingNotice.Evaluate(dwgNeedingAutoCad,
                GarvavelConfig.Load().AccoreConsolePathOverride, DwgReverseService.ResolveAccoreConsole);
            if (missing != null)
            {
                GarvavelLog.Write("fix", "no AutoCAD found - stopped before the per-file loop ("
                    + (DwgReverseService.LastResolution?.Code ?? "?") + ")");
                Telemetry.TelemetryService.Track("command_invoked",
                    "command", "fix_text", "success", false, "duration_ms", sw.ElapsedMilliseconds);
                // One aggregate event for the whole fix operation, never a per-link failure.
                Telemetry.TelemetryService.Track("fix_failed",
                    "stage", "accore_missing",
                    "reason_code", "autocad_missing",
                    "session_id", Garvavel.Core.Diagnostics.DiagSession.Id);
                Garvavel.Core.Diagnostics.Diag.Error("fix_text", "precheck", Garvavel.Core.Diagnostics.DiagReason.autocad_missing);
                if (new VitDialog(title).Head(missing.Text)
                        .Link("לפרטים באתר").Primary("סגור").Show(hwnd) == VitResult.Link1)
                {
                    try { Process.Start(new ProcessStartInfo(missing.Url) { UseShellExecute = true }); }
                    catch (Exception ex) { GarvavelLog.Write("fix", "open requirements page failed: " + ex.GetType().Name); }
                }
                return Result.Cancelled;
            }

            // ── AutoCAD alert preflight (only when the run needs AutoCAD) ──
            // One probe up front: an alert stops the run before the per-file loop
            // unless the user chooses to try anyway.
            var resolution = DwgReverseService.LastResolution;
            // With dwgNeedingAutoCad = 0 the probe is expected not to run, which keeps DXF-only
            // runs and engine-host runs from launching AutoCAD.
            var alert = AutocadAlertNotice.Evaluate(dwgNeedingAutoCad, resolution?.Path,
                // Show the busy cursor while the probe runs.
                path =>
                {
                    var previousCursor = System.Windows.Input.Mouse.OverrideCursor;
                    System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                    try { return AccoreProbe.Run(path); }
                    finally { System.Windows.Input.Mouse.OverrideCursor = previousCursor; }
                });
            // The order matters here: if the user picks try anyway, alert is cleared and the run
            // goes on; otherwise the run stops with one aggregate failure event.
            if (alert != null && ShowAcadAlertDialog(title, hwnd, uiApp.Application, offerTryAnyway: true))
            {
                GarvavelLog.Write("fix", "AutoCAD answered an alert on the preflight probe - the user chose to try anyway");
                alert = null; // proceed to the per-file loop
            }
            else if (alert != null)
            {
                GarvavelLog.Write("fix", "AutoCAD answered an alert on the preflight probe - stopped before the per-file loop");
                Telemetry.TelemetryService.Track("command_invoked",
                    "command", "fix_text", "success", false, "duration_ms", sw.ElapsedMilliseconds);
                // One aggregate fix_failed — never a per-link failure.
                var failProps = new List<object>
                {
                    "stage", "acad_alert",
                    "reason_code", "acad_alert",
                    "session_id", Garvavel.Core.Diagnostics.DiagSession.Id,
                };
                try
                {
                    // The failure context may be null, for example when telemetry consent is off.
                    // Any exception is swallowed, so the event is still sent with the base fields.
                    var ctx = FixFailureContext.Props(Telemetry.TelemetryService.ConsentOn(),
                        DwgReverseService.LastResolution, LogTailLines(), Diagnostics.ReportContext.KnownSensitiveForLog());
                    if (ctx != null) failProps.AddRange(ctx);
                }
                catch { /* context is enrichment only */ }
                Telemetry.TelemetryService.Track("fix_failed", failProps.ToArray());
                Garvavel.Core.Diagnostics.Diag.Error("fix_text", "precheck", Garvavel.Core.Diagnostics.DiagReason.acad_alert);
                return Result.Cancelled;
            }

            // ── Apply across selected links ─────────────────────────────
            // The whole batch is one operation: a trial use is committed only when
            // at least one link was fixed.
            FixOutcome outcome = RunPipeline(uiDoc, selectedScans);

            EmitFixTelemetry("fix_text", outcome, sw.ElapsedMilliseconds);

            // The trial use is committed only after the pipeline and only when at least one link
            // was fixed. A run where every link failed or was skipped costs nothing.
            if (outcome.FixedCount > 0) Licensing.LicenseGuard.CommitTrialUse("RunBody");

            // IsClean can hold with FixedCount = 0 when every selection was already fixed. Then
            // the "none" toast is shown and, if anything was skipped, the skipped count is added.
            if (outcome.IsClean)
            {
                string msg = outcome.FixedCount > 0
                    ? Garvavel.Core.I18n.L.T("fix.toast.fixed.prefix") + outcome.FixedCount + Garvavel.Core.I18n.L.T("fix.toast.fixed.mid") + outcome.ReloadOk
                    : Garvavel.Core.I18n.L.T("fix.toast.none");
                if (outcome.AnyBackupSaved)
                    msg += "\n" + Garvavel.Core.I18n.L.T("fix.backup.note");
                if (outcome.SkippedAlreadyFixed > 0)
                    // Called out so a no-op reads as intended, not as the tool
                    // ignoring the user's selection.
                    msg += "\n" + Garvavel.Core.I18n.L.T("fix.toast.skippedFixed.prefix") + outcome.SkippedAlreadyFixed + Garvavel.Core.I18n.L.T("fix.toast.skippedFixed.suffix");
                // Toast, not a blocking dialog.
                GarvavelToast.ShowSuccess(msg, hwnd, 3000);
                return Result.Succeeded;
            }

            // Nothing fixed and the first failure was an AutoCAD alert: show the
            // same alert dialog as the preflight.
            if (outcome.FixedCount == 0 && outcome.FailCount > 0
                && FixErrorClassifier.ReasonCode(outcome.FirstFailureReason) == "acad_alert")
            {
                Garvavel.Core.Diagnostics.Diag.Error("fix_text", "summary", Garvavel.Core.Diagnostics.DiagReason.acad_alert);
                ShowAcadAlertDialog(title, hwnd, uiApp.Application);
                return Result.Failed;
            }

            var sb = new StringBuilder();
            sb.AppendLine(Garvavel.Core.I18n.L.T("fix.result.fixed.prefix") + outcome.FixedCount);
            if (outcome.FailCount > 0)
                sb.AppendLine(Garvavel.Core.I18n.L.T("fix.result.failed.prefix") + outcome.FailCount);
            if (outcome.ReloadFail > 0)
                sb.AppendLine(Garvavel.Core.I18n.L.T("fix.result.reloadFail.prefix") + outcome.ReloadFail + Garvavel.Core.I18n.L.T("fix.result.reloadFail.suffix"));
            if (outcome.FontMapError != null)
                sb.AppendLine(Garvavel.Core.I18n.L.T("fix.result.fontmapWarn.prefix") + outcome.FontMapError + Garvavel.Core.I18n.L.T("fix.result.fontmapWarn.suffix"));
            if (outcome.AnyBackupSaved)
                sb.AppendLine(Garvavel.Core.I18n.L.T("fix.backup.note"));
            var body = sb.ToString();
            if (outcome.Errors.Length > 0)
                body += "\n\n" + outcome.Errors;

            // If the first failure was an AutoCAD (accoreconsole) failure, offer the
            // requirements link.
            var resolutionShown = DwgReverseService.LastResolution;
            // The requirements link needs both a resolved console path and an accoreconsole
            // failure as the first failure. Without a path there is nothing to show.
            bool showRequirementsLink = outcome.FailCount > 0
                && resolutionShown?.Path != null
                && FixErrorClassifier.Classify(outcome.FirstFailureReason) == FixErrorCategory.DwgConvertFailed;
            if (showRequirementsLink)
                body += "\n\n" + Garvavel.Core.I18n.L.T("fix.err.accoreFailed") + "\n" + resolutionShown.Path;

            string dialogHead = outcome.FailCount > 0
                ? Garvavel.Core.I18n.L.T("fix.result.partial")
                : Garvavel.Core.I18n.L.T("fix.result.warnings");
            var resultDialog = new VitDialog(title)
                .Head(dialogHead)
                .Text(body);
            // The report link is added first, so when there are failures it comes back as Link1
            // and the requirements link as Link2. The checks below depend on this order.
            if (outcome.FailCount > 0)
                resultDialog.Link(Garvavel.Core.I18n.L.T("report.send"));
            if (showRequirementsLink)
                resultDialog.Link(Garvavel.Core.I18n.L.T("fix.link.requirements"));
            var result = resultDialog.Primary(Garvavel.Core.I18n.L.T("common.close")).Show(hwnd);

            if (outcome.FailCount > 0)
                Garvavel.Core.Diagnostics.Diag.Error("fix_text", "summary", Garvavel.Core.Diagnostics.DiagReason.fix_partial_failure);

            // FailCount is checked again because, with no failures, the only link present is the
            // requirements link, and it would then be Link1.
            if (result == VitResult.Link1 && outcome.FailCount > 0)
            {
                // The report flow, prefilled with the failure reason.
                var prefill = Garvavel.Core.I18n.L.T("fix.report.prefill")
                    + " (fix_text, " + FixErrorClassifier.ReasonCode(outcome.FirstFailureReason) + ")";
                try { ReportIssueCommand.Run(uiApp.Application, prefill, licenseChecked: true); }
                catch (Exception ex) { GarvavelLog.Write("fix", "report flow failed: " + ex.GetType().Name); }
            }
            else if (result == VitResult.Link2 && showRequirementsLink)
            {
                try { Process.Start(new ProcessStartInfo("https://addin.example/install#requirements") { UseShellExecute = true }); }
                catch (Exception ex) { GarvavelLog.Write("fix", "open requirements page failed: " + ex.GetType().Name); }
            }
            // Failed is returned when any link failed, even if others were fixed, so partial
            // success is reported to Revit as failure.
            return outcome.FailCount > 0 ? Result.Failed : Result.Succeeded;
        }

        /// <summary>
        /// One aggregate product event per fix operation, emitted at every
        /// outcome — success, partial success, full failure — never once per
        /// failed link. Any telemetry error is swallowed.
        /// </summary>
        private static void EmitFixTelemetry(string command, FixOutcome outcome, long durationMs)
        {
            try
            {
                // Telemetry counts a run as a success only when it was clean and fixed something.
                // A clean run where everything was already fixed is reported as not successful.
                bool success = outcome.IsClean && outcome.FixedCount > 0;
                Telemetry.TelemetryService.Track("command_invoked",
                    "command", command,
                    "success", success,
                    "duration_ms", durationMs);
                // Most-reversed entity type, never a per-type count map.
                string topType = outcome.TopEntityType() ?? "none";
                Telemetry.TelemetryService.Track("fix_completed",
                    "links_fixed", outcome.FixedCount,
                    "links_failed", outcome.FailCount,
                    "entities_reversed", outcome.EntitiesReversed,
                    "top_entity_type", topType,
                    "duration_ms", durationMs);
                if (outcome.FailCount > 0)
                {
                    var cat = FixErrorClassifier.Classify(outcome.FirstFailureReason);
                    Telemetry.TelemetryService.Track("error_thrown",
                        "command", command,
                        "exception_type", FixErrorClassifier.Code(cat),
                        "reason_code", FixErrorClassifier.ReasonCode(outcome.FirstFailureReason));
                    // One aggregate failure event per fix operation — never per link.
                    var failProps = new List<object>
                    {
                        "stage", FixErrorClassifier.Code(cat),
                        "reason_code", FixErrorClassifier.ReasonCode(outcome.FirstFailureReason),
                        "session_id", Garvavel.Core.Diagnostics.DiagSession.Id,
                    };
                    try
                    {
                        var ctx = FixFailureContext.Props(
                            Telemetry.TelemetryService.ConsentOn(),
                            DwgReverseService.LastResolution, LogTailLines(), Diagnostics.ReportContext.KnownSensitiveForLog());
                        if (ctx != null) failProps.AddRange(ctx);
                    }
                    catch { /* context is enrichment only */ }
                    Telemetry.TelemetryService.Track("fix_failed", failProps.ToArray());
                }
            }
            catch { /* telemetry must never interfere with the repair UX */ }
        }

        /// <summary>
        /// The AutoCAD alert dialog with a requirements link and a report link.
        /// Returns true when the user chose to try anyway (offerTryAnyway only).
        /// </summary>
        private static bool ShowAcadAlertDialog(string title, IntPtr revitHandle, Autodesk.Revit.ApplicationServices.Application app,
                                                bool offerTryAnyway = false)
        {
            var dialog = new VitDialog(title)
                .Head("AutoCAD נמצא במחשב אבל עוד לא הופעל. פתח את AutoCAD פעם אחת, התחבר או התחל ניסיון עד שנפתח שרטוט ריק, ואז הרץ שוב תיקון טקסט.")
                .Link("לפרטים באתר")
                .Link("דיווח תקלה");
            // When try anyway is offered, the secondary Close button is the default, so pressing
            // Enter closes the dialog instead of going on.
            var result = (offerTryAnyway ? dialog.Primary("נסה בכל זאת").Secondary("סגור").DefaultSecondary(true)
                                          : dialog.Primary("סגור")).Show(revitHandle);
            // Only the Primary button in try-anyway mode returns true. Links and Close always
            // return false, even after the page or the report flow was opened.
            if (offerTryAnyway && result == VitResult.Primary) return true;
            if (result == VitResult.Link1)
            {
                try { Process.Start(new ProcessStartInfo("https://addin.example/install#requirements") { UseShellExecute = true }); }
                catch (Exception ex) { GarvavelLog.Write("fix", "open requirements page failed: " + ex.GetType().Name); }
            }
            else if (result == VitResult.Link2)
            {
                try { ReportIssueCommand.Run(app, Garvavel.Core.I18n.L.T("fix.report.prefill") + " (fix_text, acad_alert)", licenseChecked: true); }
                catch (Exception ex) { GarvavelLog.Write("fix", "report flow failed: " + ex.GetType().Name); }
            }
            return false;
        }

        /// <summary>
        /// Last 400 diagnostic-log lines for failure-context enrichment.
        /// Bounded — never the whole log.
        /// </summary>
        private static string[] LogTailLines()
        {
            try
            {
                var all = System.IO.File.ReadAllLines(GarvavelLog.LogPath);
                // The log is cut to at most 400 lines. With 1,000 lines, 600 are skipped; with
                // fewer than 400, all are returned.
                return all.Skip(Math.Max(0, all.Length - 400)).ToArray();
            }
            catch { return new string[0]; }
        }

        /// <summary>
        /// Silent repair hook. Runs the SAME pipeline as the manual command but
        /// for the given paths, with no dialogs; links that are already fixed
        /// are skipped.
        /// </summary>
        public static FixOutcome RunSilently(UIDocument uiDoc, IReadOnlyList<string> paths)
        {
            var outcome = new FixOutcome();
            if (uiDoc == null || uiDoc.Document == null || paths == null || paths.Count == 0)
            {
                GarvavelLog.Write("fix.silent", "no doc or no paths — skipping");
                return outcome;
            }

            var doc = uiDoc.Document;
            GarvavelLog.Write("fix.silent", $"requested paths: {paths.Count}");
            var provider = new RevitDwgLinkProvider(doc);
            var scanner = new DwgLinkScanner(provider);
            var allScans = scanner.Scan();

            // Restrict to the requested set and to formats we can act on:
            // readable DWG or DXF.
            var requested = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
            var matched = allScans
                .Where(s => s.Link.SourcePath != null
                            && requested.Contains(s.Link.SourcePath)
                            && s.IsReadable
                            && (s.Format == DwgFileFormat.Dxf || s.Format == DwgFileFormat.Dwg))
                .ToList();
            GarvavelLog.Write("fix.silent", $"resolved {matched.Count}/{paths.Count} requested paths to readable scans");
            if (matched.Count == 0)
                Garvavel.Core.Diagnostics.Diag.Error("fix_text", "precheck", Garvavel.Core.Diagnostics.DiagReason.no_readable_source);

            // Same "already fixed" gate as RunPipeline and the dialog.
            var silentCache = new GarvavelStateCache(configDir: null);
            var silentBackups = new BackupDiscoveryService();
            // This applies the same content gate that RunPipeline repeats. Filtering here means an
            // already-fixed path is never counted as skipped in the silent outcome.
            matched = matched.Where(s => !FixStatusEvaluator.IsCurrentlyFixed(s.Link.SourcePath, silentCache, silentBackups)).ToList();
            GarvavelLog.Write("fix.silent", $"after content-gate: {matched.Count} still need fixing");

            if (matched.Count == 0) return outcome;
            return RunPipeline(uiDoc, matched);
        }

        /// <summary>
        /// Core link-level fix pipeline shared by the manual command and the
        /// silent hook. Links that are already fixed are skipped; the rest are
        /// reversed (DXF in-process, DWG through the DWG reverser, then their
        /// nested xrefs), the font map is updated and the fixed links are reloaded.
        /// </summary>
        private static FixOutcome RunPipeline(UIDocument uiDoc, IReadOnlyList<DwgScanResult> selectedScans)
        {
            var doc = uiDoc.Document;
            var outcome = new FixOutcome();
            // Single source of truth for the "already fixed" decision.
            var cache = new GarvavelStateCache(configDir: null);
            var backups = new BackupDiscoveryService();

            var toFix = new List<DwgScanResult>(selectedScans.Count);
            foreach (var s in selectedScans)
            {
                var p = s.Link.SourcePath;
                if (p != null && FixStatusEvaluator.IsCurrentlyFixed(p, cache, backups))
                {
                    GarvavelLog.Write("fix.skip", "already fixed (content) — path=" + GarvavelLog.Tok(p));
                    outcome.SkippedAlreadyFixed++;
                    continue;
                }
                toFix.Add(s);
            }
            // From here on only the links that still need fixing are used. If every selected link
            // was already fixed, the method returns before touching the font map, the SHX archive
            // or any link.
            selectedScans = toFix;
            if (selectedScans.Count == 0) return outcome;   // every link was already correct

            // Blanket mapping: every known SHX font is written into the font map
            // before the links are reversed.
            ApplyBlanketFontMap(out var fontMapError);
            outcome.FontMapError = fontMapError;

            // Move the links' SHX payloads into the SHX archive before reversing.
            var shxArchive = new ShxArchiveService();
            // The archive step runs even when a reverse later fails for the same link. An archive
            // failure only adds an error line and never stops the run.
            var archiveResults = shxArchive.Move(selectedScans);
            int archiveFailed = 0;
            foreach (var entry in archiveResults)
            {
                if (entry.Status == ShxArchiveStatus.Error)
                {
                    archiveFailed++;
                    GarvavelLog.Write("fix.shx.archive.fail",
                        $"src={GarvavelLog.Tok(entry.SourcePath)} dst={GarvavelLog.Tok(entry.ArchivePath)}: {entry.Error}");
                }
            }
            if (archiveFailed > 0)
                outcome.Errors.AppendLine(Garvavel.Core.I18n.L.T("fix.err.shxArchive.prefix") + archiveFailed + Garvavel.Core.I18n.L.T("fix.err.shxArchive.suffix"));

            // Config, the DXF reverser, then the DWG reverser (engine host or
            // accoreconsole subprocess).
            var config = GarvavelConfig.Load();
            // This reads the font map after the blanket write above, so the stems it returns
            // include entries that write just added. If the read fails, an empty set is used
            // instead.
            var visualFonts = ReadVisualMappedFontStems();
            var dxfReverser = new DxfTextReverser(
                config.AnchorPreservingFix,
                config.EnglishRestyle,
                visualFonts);
            string? accore = DwgReverseService.ResolveAccoreConsole(
                config.AccoreConsolePathOverride);
            // This can be null when no engine host and no accoreconsole are available. DXF links
            // still go ahead, and each DWG link is then recorded as a failure in the loop below.
            IDwgReverser? dwgService = CreateDwgReverser(uiDoc, accore, config, dxfReverser);

            // The comparison ignores case, so Revit paths that differ only in letter case count as
            // one target during reload.
            var processedDwgPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var processedXrefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var detectedFonts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var evidenceFontStems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var scan in selectedScans)
            {
                var path = scan.Link.SourcePath;
                if (path == null) continue;
                // A drawing already handled as an xref of an earlier parent in this run is not
                // reversed a second time as a top-level link.
                if (processedXrefs.Contains(path))
                {
                    GarvavelLog.Write("fix.skip", "already handled as xref — path=" + GarvavelLog.Tok(path));
                    continue;
                }

                // Any format other than DXF or DWG is ignored without being counted.
                if (scan.Format == DwgFileFormat.Dxf)
                {
                    GarvavelLog.Write("fix.dxf.start", "path=" + GarvavelLog.Tok(path));
                    var res = dxfReverser.Reverse(path);
                    GarvavelLog.Write("fix.dxf.result", $"success={res.Success} reversed={res.Reversed} backup={GarvavelLog.Tok(res.BackupPath)} err={res.Error ?? "(none)"}");
                    if (res.Success)
                    {
                        outcome.FixedCount++;
                        outcome.Accumulate(res.Reversed, res.ReversedByEntityType);
                        cache.Record(path, res.BackupPath, "DXF");
                        // Matched by Revit source path in ReloadCadLinks.
                        processedDwgPaths.Add(path);
                        if (res.BackupPath != null) outcome.AnyBackupSaved = true;
                        foreach (var stem in res.HebrewEvidenceFontStems) evidenceFontStems.Add(stem);
                    }
                    else
                    {
                        outcome.FailCount++;
                        outcome.NoteFailure(res.Error);
                        outcome.Errors.AppendLine("  ✗ " + Path.GetFileName(path) + FailureSuffix(res.Error));
                        Garvavel.Core.Diagnostics.Diag.Error("fix_text", "dxf", Garvavel.Core.Diagnostics.DiagReason.reverse_failed);
                    }
                }
                else if (scan.Format == DwgFileFormat.Dwg)
                {
                    if (dwgService == null)
                    {
                        // No usable reverser: no engine and no accoreconsole.exe.
                        var why = $"accoreconsole.exe not found [{DwgReverseService.LastResolution?.Code ?? "none"}]";
                        GarvavelLog.Write("fix.dwg.skip", "path=" + GarvavelLog.Tok(path) + " — no DWG engine and no accoreconsole");
                        outcome.FailCount++;
                        outcome.NoteFailure(why);
                        outcome.Errors.AppendLine("  ✗ " + Path.GetFileName(path) + Garvavel.Core.I18n.L.T("fix.err.noAccore.suffix"));
                        Garvavel.Core.Diagnostics.Diag.Error("fix_text", "dwg", AccoreReason(DwgReverseService.LastResolution?.Code));
                        continue;
                    }
                    GarvavelLog.Write("fix.dwg.start", "path=" + GarvavelLog.Tok(path));
                    var res = dwgService.Reverse(path, tempDir: null);
                    GarvavelLog.Write("fix.dwg.result", $"success={res.Success} reversed={res.Reversed} backup={GarvavelLog.Tok(res.BackupPath)} dataLoss={res.DataLossDetected} err={res.Error ?? "(none)"}");
                    if (res.Success)
                    {
                        outcome.FixedCount++;
                        // The DWG reverser gives no per-entity-type counts, so null is passed.
                        // TopEntityType is therefore based only on DXF results.
                        outcome.Accumulate(res.Reversed, null);    // DWG path: no per-type breakdown
                        cache.Record(path, res.BackupPath, "DWG");
                        // Matched by Revit source path in ReloadCadLinks.
                        processedDwgPaths.Add(path);
                        foreach (var n in res.ShxFonts) detectedFonts.Add(n);
                        foreach (var s in res.HebrewEvidenceFontStems) evidenceFontStems.Add(s);
                        if (res.BackupPath != null) outcome.AnyBackupSaved = true;
                        if (res.DataLossDetected) outcome.AnyDataLoss = true;
                        // Nested xrefs are walked only after the parent DWG was reversed
                        // successfully. A DXF link's xrefs are never walked.
                        FixXrefs(res.XrefPaths, dwgService, dxfReverser, cache, backups, processedXrefs, outcome, detectedFonts, evidenceFontStems);
                    }
                    else
                    {
                        outcome.FailCount++;
                        outcome.NoteFailure(res.Error);
                        outcome.Errors.AppendLine("  ✗ " + Path.GetFileName(path) + FailureSuffix(res.Error));
                        Garvavel.Core.Diagnostics.Diag.Error("fix_text", "dwg", ReasonOf(res.Error));
                    }
                }
            }

            // Add the detected font names and evidence stems to the font map.
            if (detectedFonts.Count > 0 || evidenceFontStems.Count > 0)
                ApplyDetectedFontMap(detectedFonts, evidenceFontStems);

            // Reload every CAD link whose source file was successfully reversed.
            // Done last so all file-level work is committed before Revit re-reads
            // the links.
            if (processedDwgPaths.Count > 0)
            {
                // Reload happens only after every file has been written, so Revit never reads a
                // link halfway through the batch.
                ReloadCadLinks(doc, processedDwgPaths, out int reloadOk, out int reloadFailed);
                outcome.ReloadOk = reloadOk;
                outcome.ReloadFail = reloadFailed;
                try
                {
                    // A failed refresh is only logged; the reload counts are already stored.
                    uiDoc.RefreshActiveView();
                    GarvavelLog.Write("fix.refresh", $"RefreshActiveView OK (reloaded ok={reloadOk} fail={reloadFailed})");
                }
                catch (Exception ex)
                {
                    // A failed refresh is only logged; the fix stays in place.
                    GarvavelLog.Exception("fix.refresh", ex);
                }
            }

            return outcome;
        }

        /// <summary>Folder of this add-in assembly. Null when the running
        /// assembly's location cannot be read.</summary>
        private static string? AddinDir()
        {
            try { return Path.GetDirectoryName(typeof(FixGibberishCommand).Assembly.Location); }
            catch (Exception ex) { GarvavelLog.Exception("fix.dwg.engine", ex); return null; }
        }

        /// <summary>Engine host located beside the add-in assembly.</summary>
        private static string? LocateEngineHost() => Garvavel.Core.Dwg.Engine.EngineHostClient.Locate(AddinDir());

        /// <summary>Builds the DWG reverser through the factory from the engine
        /// host and the accoreconsole path, and logs which kind was chosen.</summary>
        private static Garvavel.Core.Dwg.IDwgReverser? CreateDwgReverser(UIDocument uiDoc, string? accore,
            GarvavelConfig config, DxfTextReverser dxfReverser)
        {
            // The engine host is located again here instead of reusing the value from the
            // precheck.
            var engineHost = LocateEngineHost();
            var d = Garvavel.Core.Dwg.Engine.DwgReverserFactory.Create(
                accore, engineHost, dxfReverser, null,
                AcadAlertProbeOnFallback);
            GarvavelLog.Write("fix.dwg.engine", $"{d.Kind} engineHost={(engineHost != null ? "ok" : "missing")} accore={(accore != null ? "ok" : "missing")} engineFallback={d.EngineHasFallback}");
            return d.Reverser;
        }

        /// <summary>Probe used when the engine falls back to the subprocess:
        /// asks ACCORE whether it answers with an alert; when it does, the
        /// fallback is refused for this run. Shows the busy cursor while
        /// probing.</summary>
        private static bool AcadAlertProbeOnFallback(string accorePath)
        {
            var previousCursor = System.Windows.Input.Mouse.OverrideCursor;
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                // A true result refuses the subprocess fallback for the rest of this run.
                bool alert = AccoreProbe.Run(accorePath).IsAlert;
                GarvavelLog.Write("fix", "A/982 probe on the first engine fallback: "
                    + (alert ? "AutoCAD answered an alert - the fallback is refused for this run" : "no alert"));
                return alert;
            }
            finally
            {
                // The cursor that was set before is restored even if the probe throws.
                System.Windows.Input.Mouse.OverrideCursor = previousCursor;
            }
        }

        /// <summary>
        /// Walk the nested-xref closure of a just-reversed file, reversing
        /// every xref at most once per run. Already-fixed xrefs are skipped
        /// with the same content gate as the top-level loop; a DWG xref's own
        /// xrefs are processed recursively, bounded by <see cref="MaxXrefDepth"/>.
        /// A file is recorded in the cache only after a successful reverse.
        /// </summary>
        /// <param name="depth">Recursion level (0 for the first level).</param>
        private static void FixXrefs(IReadOnlyList<string> xrefPaths, Garvavel.Core.Dwg.IDwgReverser dwgService,
            DxfTextReverser dxfReverser, GarvavelStateCache cache, BackupDiscoveryService backups,
            HashSet<string> processedXrefs, FixOutcome outcome, HashSet<string> detectedFonts,
            HashSet<string> evidenceFontStems, int depth = 0)
        {
            foreach (var xref in xrefPaths)
            {
                // Add returns false for a path already in the set, so a file reached through
                // several parents or through a cycle of xrefs is attempted at most once per run.
                // It is marked before the attempt, so a failed xref is not retried either.
                if (!processedXrefs.Add(xref)) continue;        // already attempted this run

                if (FixStatusEvaluator.IsCurrentlyFixed(xref, cache, backups))
                {
                    GarvavelLog.Write("fix.xref.skip", "already fixed (content) — xref=" + GarvavelLog.Tok(xref));
                    continue;
                }

                bool isDxf = string.Equals(Path.GetExtension(xref), ".dxf", StringComparison.OrdinalIgnoreCase);
                // Without a DWG reverser, a DWG xref is skipped silently. It is not counted as a
                // failure and gets no error line, but it is already in processedXrefs.
                if (!isDxf && dwgService == null) continue;     // no reverser for DWG

                GarvavelLog.Write("fix.xref.start", $"(depth {depth}) xref={GarvavelLog.Tok(xref)}");
                bool ok; int reversed; string? backup; string? err;
                // This stays empty for DXF xrefs, so the recursion below only ever continues from
                // a DWG xref.
                IReadOnlyList<string> nestedXrefs = Array.Empty<string>(); // DXF xrefs are leaves
                if (isDxf)
                {
                    var r = dxfReverser.Reverse(xref);
                    ok = r.Success; reversed = r.Reversed; backup = r.BackupPath; err = r.Error;
                    foreach (var stem in r.HebrewEvidenceFontStems) evidenceFontStems.Add(stem);
                }
                else
                {
                    // The null-forgiving operator relies on the check above: this branch is
                    // reached only when the file is not DXF and dwgService is not null.
                    var r = dwgService!.Reverse(xref, tempDir: null);
                    ok = r.Success; reversed = r.Reversed; backup = r.BackupPath; err = r.Error;
                    foreach (var n in r.ShxFonts) detectedFonts.Add(n);
                    foreach (var s in r.HebrewEvidenceFontStems) evidenceFontStems.Add(s);
                    nestedXrefs = r.XrefPaths;
                }
                GarvavelLog.Write("fix.xref.result", $"xref={GarvavelLog.Tok(xref)} success={ok} reversed={reversed} err={err ?? "(none)"}");
                if (ok)
                {
                    // Every successfully reversed xref adds to FixedCount. One selected DWG with
                    // three fixed xrefs therefore reports four fixed links, and FixedCount can be
                    // greater than the number of links the user picked.
                    outcome.FixedCount++;
                    outcome.Accumulate(reversed, null);        // nested xref: no per-type breakdown
                    // The cache entry is written only after a successful reverse. A failed xref
                    // stays unrecorded, so the content gate treats it as needing a fix on the next
                    // run.
                    cache.Record(xref, backup, isDxf ? "DXF" : "DWG");
                    // The recursion is bounded twice: by the processed set and by depth. With
                    // MaxXrefDepth = 8, calls run at depth 0 through 7, so an xref found at depth
                    // 7 is reversed but its own nested xrefs are not walked.
                    if (nestedXrefs.Count > 0 && depth + 1 < MaxXrefDepth)
                        FixXrefs(nestedXrefs, dwgService, dxfReverser, cache, backups, processedXrefs, outcome, detectedFonts, evidenceFontStems, depth + 1);
                }
                else
                {
                    // An xref failure only adds a warning line. It does not raise FailCount or
                    // call NoteFailure, so a run where only xrefs failed can still count as clean,
                    // and the first failure reason is never taken from an xref.
                    outcome.Errors.AppendLine("  ⚠ xref " + Path.GetFileName(xref) + Garvavel.Core.I18n.L.T("fix.err.fileGeneric"));
                    Garvavel.Core.Diagnostics.Diag.Error("fix_text", "xref", Garvavel.Core.Diagnostics.DiagReason.xref_fix_failed);
                }
            }
        }

        /// <summary>
        /// Suffix appended to a per-file ✗ line describing the failure class.
        /// </summary>
        private static string FailureSuffix(string? error)
            => Garvavel.Core.Dwg.FixFailureText.Suffix(error);

        /// <summary>The DiagReason named by the failure's reason code, or the
        /// generic failure when the code is not a known reason.</summary>
        private static Garvavel.Core.Diagnostics.DiagReason ReasonOf(string? error)
        {
            try
            {
                var code = FixErrorClassifier.ReasonCode(error);
                // The code must name a DiagReason member exactly for Enum.Parse to succeed.
                // Anything unknown, or a parse error, gives the generic failure.
                return Garvavel.Core.Diagnostics.DiagReasonExt.IsKnown(code)
                    ? (Garvavel.Core.Diagnostics.DiagReason)System.Enum.Parse(typeof(Garvavel.Core.Diagnostics.DiagReason), code)
                    : Garvavel.Core.Diagnostics.DiagReason.unknown;
            }
            catch { return Garvavel.Core.Diagnostics.DiagReason.unknown; }
        }

        /// <summary>Why the ACCORE runtime could not run for a file: the resolution
        /// code tells whether AutoCAD is missing entirely, there is only TrueView,
        /// the registry entry is stale or the configured override is invalid.</summary>
        private static Garvavel.Core.Diagnostics.DiagReason AccoreReason(string? resolutionCode)
        {
            // Any code not listed here, including null, is treated as AutoCAD missing.
            switch (resolutionCode)
            {
                case "trueview_only": return Garvavel.Core.Diagnostics.DiagReason.accore_trueview_only;
                case "stale_registry": return Garvavel.Core.Diagnostics.DiagReason.accore_stale_registry;
                case "override_invalid": return Garvavel.Core.Diagnostics.DiagReason.accore_override_invalid;
                default: return Garvavel.Core.Diagnostics.DiagReason.accore_none;
            }
        }

        /// <summary>
        /// Blanket mapping: writes every known font recommendation into the
        /// SHX font map. Returns null and sets <paramref name="error"/> to the
        /// exception message when the write fails.
        /// </summary>
        private static ApplyResult? ApplyBlanketFontMap(out string? error)
        {
            error = null;
            try
            {
                var all = new FontRecommender().AllKnown();
                var mapPath = ShxFontMapWriter.DefaultMapPath();
                return new ShxFontMapWriter().Apply(mapPath, all);
            }
            catch (Exception ex)
            {
                // The exception message is passed on to the user-facing warning, and null is
                // returned so the caller can go on.
                error = ex.Message;
                Garvavel.Core.Diagnostics.Diag.Error("fix_text", "fontmap", Garvavel.Core.Diagnostics.DiagReason.fontmap_apply_failed, ex);
                return null;
            }
        }

        /// <summary>Removes stale managed entries from the font map, then adds
        /// entries for the detected font names and evidence stems.</summary>
        private static void ApplyDetectedFontMap(IEnumerable<string> detectedFonts, IEnumerable<string> evidenceFontStems)
        {
            try
            {
                var mapPath = ShxFontMapWriter.DefaultMapPath();
                var writer = new ShxFontMapWriter();

                // The managed entries for these keys are removed before the new recommendations
                // are added, so a font only comes back into the map when this run finds evidence
                // for it.
                var repair = writer.RemoveManagedEntries(mapPath, GreedyEraZeroEvidenceKeys);
                if (repair.FileWritten)
                {
                    int removed = 0;
                    foreach (var entry in repair.Entries) if (entry.Status == ApplyEntryStatus.Removed) removed++;
                    GarvavelLog.Write("fix.fontmap.repair", $"removed {removed} greedy-era zero-evidence managed entr(y/ies)");
                }

                // This is the same removal step, run on a second key list; the two are logged
                // separately.
                var poisonRepair = writer.RemoveManagedEntries(mapPath, TtfEvidencePoisonKeys);
                if (poisonRepair.FileWritten)
                {
                    int removed = 0;
                    foreach (var entry in poisonRepair.Entries) if (entry.Status == ApplyEntryStatus.Removed) removed++;
                    GarvavelLog.Write("fix.fontmap.repair", $"removed {removed} TTF-evidence poison entr(y/ies) (arial)");
                }

                var recSvc = new FontRecommender();
                var recs = new List<FontRecommendation>();
                recs.AddRange(recSvc.RecommendForDetected(detectedFonts));
                recs.AddRange(recSvc.RecommendForEvidence(evidenceFontStems));
                // If there are no recommendations, only the removals above have changed the file.
                if (recs.Count == 0) return;
                var dRes = writer.Apply(mapPath, recs);
                GarvavelLog.Write("fix.fontmap.detected", $"covered {recs.Count} font(s) (latin+evidence); written={dRes.FileWritten}");
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("fix.fontmap.detected", ex);
                Garvavel.Core.Diagnostics.Diag.Error("fix_text", "fontmap", Garvavel.Core.Diagnostics.DiagReason.fontmap_detect_failed, ex);
            }
        }

        /// <summary>
        /// Lower-case stems of the font-map keys whose managed entry is mapped
        /// to the visual Hebrew font.
        /// </summary>
        private static IReadOnlyCollection<string> ReadVisualMappedFontStems()
        {
            try
            {
                var map = new ShxFontMapWriter().Read(ShxFontMapWriter.DefaultMapPath());
                var stems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in map.ManagedEntries)
                {
                    // Only managed entries mapped to this exact face name, ignoring case, count.
                    // The stems are returned in lower case.
                    if (!string.Equals(kv.Value, "Garvavel Hebrew Visual", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var stem = Path.GetFileNameWithoutExtension(kv.Key.Trim());
                    // A key that has only an extension gives an empty stem and is ignored.
                    if (stem.Length > 0) stems.Add(stem.ToLowerInvariant());
                }
                return stems;
            }
            catch (Exception ex)
            {
                GarvavelLog.Exception("fix.fontmap.visualMapped", ex);
                Garvavel.Core.Diagnostics.Diag.Error("fix_text", "fontmap", Garvavel.Core.Diagnostics.DiagReason.fontmap_read_failed, ex);
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Walk every CAD import instance in the document and reload the link
        /// types whose resolved path matches one of the provided source paths.
        /// Each reload runs inside its own transaction so a single failure
        /// doesn't poison the rest.
        ///
        /// Paths are resolved with ModelPathUtils.ConvertModelPathToUserVisiblePath
        /// and matched through the target set's comparer.
        /// </summary>
        internal static void ReloadCadLinks(Document doc, HashSet<string> targetPaths, out int ok, out int fail)
        {
            ok = 0; fail = 0;
            GarvavelLog.Write("reload.begin", $"targets: {targetPaths.Count}");
            foreach (var tp in targetPaths)
                GarvavelLog.Write("reload.target", "path=" + GarvavelLog.Tok(tp));

            // Collect the matching type ids first, then reload each once.
            var matchedTypeIds = new HashSet<ElementId>();
            var instances = new FilteredElementCollector(doc)
                .OfClass(typeof(ImportInstance));
            int totalImports = 0;
            int matchedImports = 0;
            foreach (ImportInstance inst in instances)
            {
                totalImports++;
                var cadType = doc.GetElement(inst.GetTypeId()) as CADLinkType;
                if (cadType == null) continue;
                var resolved = TryResolvePath(cadType);
                if (resolved == null) continue;
                // This lookup uses the target set's case-insensitive comparer. Apart from letter
                // case, the paths must match exactly as Revit shows them.
                bool matched = targetPaths.Contains(resolved);
                GarvavelLog.Write("reload.scan",
                    $"import id={inst.Id.Value} typeId={cadType.Id.Value} path={GarvavelLog.Tok(resolved)} matched={matched}");
                if (matched) { matchedImports++; matchedTypeIds.Add(cadType.Id); }
            }

            GarvavelLog.Write("reload.scan.summary",
                $"imports={totalImports} matched={matchedImports} uniqueTypes={matchedTypeIds.Count}");

            foreach (var typeId in matchedTypeIds)
            {
                // The type is looked up again because an earlier reload in this loop may have
                // changed the document.
                if (doc.GetElement(typeId) is not CADLinkType cadType)
                {
                    GarvavelLog.Write("reload.skip.gone", $"typeId={typeId.Value} no longer resolves to CADLinkType");
                    Garvavel.Core.Diagnostics.Diag.Error("fix_text", "reload", Garvavel.Core.Diagnostics.DiagReason.reload_type_gone);
                    continue;
                }
                // One transaction per link type: if one reload fails or rolls back, the other
                // reloads are kept.
                using var trans = new Transaction(doc, "Garvavel reload " + cadType.Name);
                try
                {
                    // Transaction.Start() returns a status instead of throwing, so
                    // check it before reloading.
                    var startStatus = trans.Start();
                    if (startStatus != TransactionStatus.Started)
                    {
                        GarvavelLog.Write("reload.tx.start.fail",
                            $"typeId={typeId.Value} could not start transaction");
                        Garvavel.Core.Diagnostics.Diag.Error("fix_text", "reload", Garvavel.Core.Diagnostics.DiagReason.reload_tx_start_failed);
                        fail++;
                        continue;
                    }
                    cadType.Reload();
                    var commitStatus = trans.Commit();
                    if (commitStatus == TransactionStatus.Committed)
                    {
                        GarvavelLog.Write("reload.ok", $"typeId={typeId.Value} name={GarvavelLog.Tok(cadType.Name)}");
                        ok++;
                    }
                    else
                    {
                        GarvavelLog.Write("reload.commit.fail", $"typeId={typeId.Value} status={commitStatus}");
                        Garvavel.Core.Diagnostics.Diag.Error("fix_text", "reload", Garvavel.Core.Diagnostics.DiagReason.reload_commit_failed);
                        fail++;
                    }
                }
                catch (Exception ex)
                {
                    GarvavelLog.Write("reload.fail",
                        $"typeId={typeId.Value} name={GarvavelLog.Tok(cadType.Name)} {ex.GetType().Name}: {ex.Message}");
                    Garvavel.Core.Diagnostics.Diag.Error("fix_text", "reload", Garvavel.Core.Diagnostics.DiagReason.reload_failed, ex);
                    // A rollback is tried only when the transaction is still open. If the
                    // exception came after Commit ended it, there is nothing left to roll back.
                    if (trans.HasStarted() && !trans.HasEnded())
                    {
                        try { trans.RollBack(); }
                        catch (Exception rbEx) {
                            // a failed rollback need not be fatal but must be visible.
                            Garvavel.Core.Diagnostics.Diag.Error("fix_text", "reload", Garvavel.Core.Diagnostics.DiagReason.reload_rollback_failed, rbEx);
                        }
                    }
                    // Every path through the loop body, apart from a type that no longer resolves,
                    // raises either ok or fail, so ok + fail never exceeds matchedTypeIds.Count.
                    fail++;
                }
            }
        }

        private static string? TryResolvePath(CADLinkType cadType)
        {
            try
            {
                var ext = cadType.GetExternalFileReference();
                if (ext == null) return null;
                var modelPath = ext.GetAbsolutePath();
                // An empty or missing model path means the link cannot be matched, so it is left
                // out of the reload instead of being compared as an empty string.
                if (modelPath == null || modelPath.Empty) return null;
                return ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath);
            }
            catch (Exception ex)
            {
                Garvavel.Core.Diagnostics.Diag.Error("fix_text", "scan", Garvavel.Core.Diagnostics.DiagReason.path_resolve_failed, ex);
                return null;
            }
        }
    }
}
