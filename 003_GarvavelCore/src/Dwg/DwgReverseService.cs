using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using IxMilia.Dxf;
using IxMilia.Dxf.Blocks;
using Garvavel.Core.State;
using Garvavel.Core.Diagnostics;
using Garvavel.Core.Dwg.Engine;
using Garvavel.Core.Io;
using Garvavel.Core.Verify;

namespace Garvavel.Core.Dwg
{
    /// <summary>
    /// In-place DWG reverse-fix: DWG → (accoreconsole DXFOUT) → DxfTextReverser →
    /// accoreconsole runs a LISP in-place-edit script → the LOADED drawing is saved.
    /// </summary>
    public sealed class DwgReverseService : IDwgReverser, IDwgDxfExporter
    {
        private readonly string _accoreConsole;
        private readonly DxfTextReverser _reverser;

        /// <summary>Appended to an error when the console output shows an AutoCAD alert.</summary>
        public const string AlertMark = " [acad_alert]";

        /// <summary>Output tail from the LAST RunAccoreScript call, so a failed step is named by the
        /// console's own words instead of a generic "reverse failed".</summary>
        internal string? LastConsoleTail { get; private set; } = "";

        public DwgReverseService(string accoreConsolePath, DxfTextReverser? reverser = null,
                                 bool? englishRestyle = null, System.Collections.Generic.IReadOnlyCollection<string>? visualMappedFontStems = null)
        {
            if (string.IsNullOrWhiteSpace(accoreConsolePath)) {
                Diag.Error("fix_text", "dwg", DiagReason.bad_argument);
                throw new ArgumentException("accoreconsole.exe path required", nameof(accoreConsolePath));
            }
            _accoreConsole = accoreConsolePath;
            // The configuration is loaded even when a reverser is supplied. An explicit
            // englishRestyle overrides the configured value.
            var cfg = GarvavelConfig.Load();
            _reverser = reverser ?? new DxfTextReverser(cfg.AnchorPreservingFix, englishRestyle ?? cfg.EnglishRestyle,
                                                        visualMappedFontStems);
        }

        /// <summary>The resolution reached by the last <see cref="ResolveAccoreConsole"/> call.</summary>
        public static AccoreResolution? LastResolution { get; private set; }

        /// <summary>Resolver for an AutoCAD (or AutoCAD-based) accoreconsole. <paramref name="overridePath"/>
        /// is the manual answer passed to the resolver.</summary>
        public static string? ResolveAccoreConsole(string? overridePath)
        {
            // VIT_NO_AUTOCAD=1 forces "AutoCAD unavailable" so the DXF-only fallback is testable
            // on a machine where AutoCAD IS installed. Test-only: never set in a real deployment.
            if (AccoreResolver.AutocadHidden()) {
                // LastResolution is static, so it reflects the most recent call from any caller.
                LastResolution = new AccoreResolution(null, "hidden", false);
                GarvavelLog.Write("accore.resolve", "code=hidden (VIT_NO_AUTOCAD=1, test-only)");
                return null;
            }

            List<AccoreInstall>? registry;
            try { registry = AccoreRegistry.Read(); }
            catch (Exception ex) {
                // Any registry failure becomes an empty list, so resolution continues with
                // standard paths, the override and the scan.
                registry = new List<AccoreInstall>(); // never throws: registry failures degrade to "not found"
                Diag.Error("fix_text", "resolve", DiagReason.accore_registry_unreadable, ex);
            }

            // Step 1 needs no filesystem scan: registry + standard paths + the override.
            var fast = AccoreResolver.Resolve(registry, Array.Empty<string>(), System.IO.File.Exists, overridePath);
            // The fast pass uses no directory scan. The filesystem is walked only when the
            // registry, the standard paths and the override all fail.
            if (fast.Path != null) {
                LastResolution = fast;
                GarvavelLog.Write("accore.resolve", "code=" + fast.Code + " registry=" + AccoreRegistry.LastSource
                    + " " + ProductFacts(registry, fast.Path) + " path=" + fast.Path);
                // The TrueView warning is only logged. The path is still returned and used.
                if (fast.Code == "override" && fast.Path.IndexOf("TrueView", StringComparison.OrdinalIgnoreCase) >= 0)
                    GarvavelLog.Write("accore.override", "the manual path points to DWG TrueView: its console cannot DXFOUT, the fix will fail");
                return fast.Path;
            }

            // Step 2: scan the install roots for a console, only as the last resort.
            var scanned = AccoreResolver.Resolve(registry, ScanFilesystem(), System.IO.File.Exists, overridePath);
            LastResolution = scanned;
            GarvavelLog.Write("accore.resolve", "code=" + scanned.Code + " overrideInvalid=" + scanned.OverrideInvalid
                + " registry=" + AccoreRegistry.LastSource + " " + ProductFacts(registry, scanned.Path)
                + " path=" + (scanned.Path ?? "(none)"));
            if (scanned.Code == "override" && scanned.Path != null
                && scanned.Path.IndexOf("TrueView", StringComparison.OrdinalIgnoreCase) >= 0)
                GarvavelLog.Write("accore.override", "the manual path points to DWG TrueView: its console cannot DXFOUT, the fix will fail");
            return scanned.Path;
        }

        /// <summary>
        /// Describes which AutoCAD runs the fix: the product kind (plain "AutoCAD 20xx" vs a
        /// vertical/localized product), the year and the release, looked up from the registry entry
        /// whose install location holds the chosen console. No registry match for the chosen path
        /// → every fact is "unknown" — no invented value.
        /// </summary>
        public static string ProductFacts(System.Collections.Generic.IEnumerable<AccoreInstall> registry, string? consolePath)
        {
            AccoreInstall? chosen = null;
            try {
                // A registry entry matches only when its Location joined with "accoreconsole.exe"
                // equals the console path, ignoring case. An exception during the lookup is
                // swallowed and leaves every fact "unknown".
                if (!string.IsNullOrEmpty(consolePath))
                    foreach (var it in registry)
                        if (!string.IsNullOrWhiteSpace(it.Location)
                            && string.Equals(System.IO.Path.Combine(it.Location!, "accoreconsole.exe"), consolePath,
                                             StringComparison.OrdinalIgnoreCase)) { chosen = it; break; }
            } catch { }
            var name = chosen?.ProductName ?? "";
            // "plain" needs the name to start with "AutoCAD", whitespace, then a four-digit number
            // starting with 20. Any other matched entry, including one with no product name, is
            // "vertical".
            var product = chosen == null ? "unknown"
                : System.Text.RegularExpressions.Regex.IsMatch(name, @"^\s*AutoCAD\s+20\d{2}\b",
                                 System.Text.RegularExpressions.RegexOptions.IgnoreCase) ? "plain" : "vertical";
            var ym = System.Text.RegularExpressions.Regex.Match(name, @"20\d{2}");
            // The release must be the whole string, for example "R12" or "R12.5". "12.5" or "R123"
            // reports "unknown".
            var rm = System.Text.RegularExpressions.Regex.Match(chosen?.Release ?? "", @"^R\d{1,2}(\.\d{1,2})?$");
            if (chosen != null) GarvavelLog.Write("accore.product", "name=" + name + " release=" + chosen.Release + " key=" + chosen.KeyName);
            return "product=" + product + " year=" + (ym.Success ? ym.Value : "unknown")
                 + " release=" + (rm.Success ? rm.Value : "unknown");
        }

        /// <summary>Find accoreconsole.exe with no manual override.</summary>
        public static string? FindAccoreConsole() => ResolveAccoreConsole(overridePath: null);

        /// <summary>Last-resort filesystem scan for installs the registry does not list: every
        /// accoreconsole.exe under the Program Files Autodesk roots.</summary>
        private static List<string> ScanFilesystem()
        {
            var roots = new List<string>();
            foreach (var env in new[] { "ProgramFiles", "ProgramFiles(x86)" }) {
                var p = Environment.GetEnvironmentVariable(env);
                if (!string.IsNullOrEmpty(p)) roots.Add(System.IO.Path.Combine(p!, "Autodesk"));
            }
            var found = new List<string>();
            foreach (var root in roots) {
                if (!Directory.Exists(root)) continue;
                try {
                    // Access-denied and I/O errors abandon only the current root; files found
                    // under it before the error are kept.
                    foreach (var f in Directory.EnumerateFiles(root, "accoreconsole.exe", SearchOption.AllDirectories))
                        found.Add(f);
                } catch (UnauthorizedAccessException) { }
                  catch (IOException) { }
            }
            return found;
        }

        /// <summary>DWG → reversed DXF → in-place save, all inside accoreconsole.</summary>
        public DwgReverseResult Reverse(string dwgPath, string? tempDir = null)
        {
            if (string.IsNullOrWhiteSpace(dwgPath)) {
                Diag.Error("fix_text", "dwg", DiagReason.bad_argument);
                throw new ArgumentException("path required", nameof(dwgPath));
            }
            // consoleStarted: the scratch copy was made, so a later failure is not a start failure.
            // fileMutated: the write-back has begun, so a write denial is a file-permission fact.
            bool consoleStarted = false, fileMutated = false;
            try {
                if (!File.Exists(dwgPath)) {
                    Diag.Error("fix_text", "dwg", DiagReason.source_missing);
                    return new DwgReverseResult(dwgPath, 0, 0, null, "source DWG not found", null, null);
                }
                // Refuse a read-only input at the door: the fixed drawing is written back over it.
                if (FailureMarks.IsReadOnlyFile(dwgPath))
                    return new DwgReverseResult(dwgPath, 0, 0, null,
                        "the DWG is read-only or not writable [file_readonly]");
                // Fail fast with a reason the user can act on if the file is locked.
                var probe = FailureMarks.ReadProbeError(dwgPath);
                if (probe != null) {
                    // The probe text carries a " [file_locked]" marker when the file is locked;
                    // any other probe error is logged as probe_failed.
                    Diag.Error("fix_text", "dwg", FailureMarks.Has(probe, " [file_locked]") ? DiagReason.file_locked : DiagReason.probe_failed);
                    return new DwgReverseResult(dwgPath, 0, 0, null, probe);
                }
                if (!File.Exists(_accoreConsole)) {
                    Diag.Error("fix_text", "dwg", DiagReason.not_found);
                    return new DwgReverseResult(dwgPath, 0, 0, null, "accoreconsole.exe not found: " + _accoreConsole);
                }

                // Scratch files for the intermediate DXF (never save into the DWG folder).
                var tempRoot = tempDir ?? Path.Combine(Path.GetTempPath(), "garvavel-dwg");
                Directory.CreateDirectory(tempRoot);
                // The eight hex characters of a new Guid form one stem shared by all four scratch
                // names, so parallel runs in the same folder do not collide.
                var stem = "vit_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                var scratchDwgIn  = Path.Combine(tempRoot, stem + "-in.dwg");
                var dxfOut        = Path.Combine(tempRoot, stem + ".dxf");
                var originalCopy  = Path.Combine(tempRoot, stem + "-orig.dxf");
                var scratchDwgOut = Path.Combine(tempRoot, stem + "-out.dwg");
                string? reversedDxfBackup = null;

                try {
                    CopyToScratch(dwgPath, scratchDwgIn);

                    // ---- DWG -> DXF ----
                    consoleStarted = true;
                    if (!RunAccoreScript(scratchDwgIn, BuildDxfOutScript(dxfOut), out var e1)) {
                        Diag.Error("fix_text", "dwg", DiagReason.dwg_convert_failed);
                        return new DwgReverseResult(dwgPath, 0, 0, null, "DWG→DXF failed: " + e1);
                    }
                    if (!File.Exists(dxfOut)) {
                        Diag.Error("fix_text", "dwg", DiagReason.no_output_file);
                        return new DwgReverseResult(dwgPath, 0, 0, null,
                            "DWG→DXF produced no file" + (LastRunAlert ? AlertMark : "") + ". console: " + LastConsoleTail);
                    }

                    // Inspect the intermediate DXF HERE, while it still holds the original content —
                    // Reverse rewrites it in place. Xrefs, SHX fonts and the entity count come from it.
                    var inspection = InspectIntermediateDxf(dxfOut, Path.GetDirectoryName(dwgPath));
                    var xrefs = inspection.Xrefs;

                    // Keep a copy of the original DXF so the reversed one can be diffed against it.
                    File.Copy(dxfOut, originalCopy, overwrite: true);
                    var r = _reverser.Reverse(dxfOut);
                    reversedDxfBackup = r.BackupPath;
                    if (!r.Success) {
                        Diag.Error("fix_text", "dwg", DiagReason.reverse_failed);
                        return new DwgReverseResult(dwgPath, 0, 0, null, "reverse failed: " + r.Error, xrefs, inspection.ShxFonts,
                                                    false, r.HebrewEvidenceFontStems);
                    }

                    // Diff original-DXF vs reversed-DXF -> per-entity SetText edits.
                    var edits = DwgEditPlanBuilder.Build(originalCopy, dxfOut, r.TransliteratedHandles, r.RightPinX10ByHandle, r.EnglishRestyleHandles);
                    // No edits means nothing to write. The method returns with no backup path, and
                    // the source DWG is left untouched.
                    if (edits.Count == 0)
                        return new DwgReverseResult(dwgPath, r.EntitiesFound, 0, null, null, xrefs, inspection.ShxFonts,
                                                    false, r.HebrewEvidenceFontStems);

                    // ---- reversed DXF -> edit script that saves the drawing to the scratch output ----
                    var saveVer = DetectSaveAsVersion(dwgPath);
                    var editScript = LispEditScriptBuilder.Build(edits, scratchDwgOut, saveVer);

                    if (!RunAccoreScript(dwgPath, editScript, out var e2)) {
                        Diag.Error("fix_text", "dwg", DiagReason.reverse_failed);
                        return new DwgReverseResult(dwgPath, r.EntitiesFound, r.Reversed, null,
                            "in-place edit failed: " + e2, xrefs, inspection.ShxFonts, false, r.HebrewEvidenceFontStems);
                    }
                    if (!File.Exists(scratchDwgOut)) {
                        Diag.Error("fix_text", "dwg", DiagReason.no_output_file);
                        return new DwgReverseResult(dwgPath, r.EntitiesFound, r.Reversed, null,
                            "in-place edit produced no file", xrefs, inspection.ShxFonts, false, r.HebrewEvidenceFontStems);
                    }

                    // ---- entity-loss check on the real files; the source's proxy entities are
                    // reported to the guard explicitly. ----
                    bool entityLossWarn = !Garvavel.Core.Verify.FixGuard.CheckDwgLoss(new Garvavel.Core.Verify.DwgLossInfo {
                        InputBytes = SafeLength(scratchDwgIn), OutputBytes = SafeLength(scratchDwgOut),
                        InputEntities = inspection.EntityCount, SourceHadProxyObjects = inspection.HadProxyObjects }).Ok;

                    // A failed entity-loss check does not stop the write-back; it only sets
                    // entityLossWarn in the result. The backup sits beside the DWG, named after
                    // the DWG plus ".before-garvavel-dwg-" and a second-resolution stamp.
                    var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    var bakPath = dwgPath + ".before-garvavel-dwg-" + stamp + ".bak";
                    // Write the fixed drawing back over the original, keeping a timestamped backup.
                    fileMutated = true;
                    // fileMutated is already true here, so an exception thrown from this
                    // write-back reaches the catch below and is reported as a read-only or
                    // permission failure instead of a generic reverse failure.
                    AtomicFile.Copy(scratchDwgOut, dwgPath, bakPath);
                    return new DwgReverseResult(dwgPath, r.EntitiesFound, r.Reversed, bakPath,
                                                null, xrefs, inspection.ShxFonts, entityLossWarn, r.HebrewEvidenceFontStems);
                }
                finally {
                    TryDelete(scratchDwgIn);
                    TryDelete(dxfOut);
                    TryDelete(originalCopy);
                    TryDelete(scratchDwgOut);
                    // This is null when the reverser threw before returning, so there is nothing
                    // to delete.
                    if (reversedDxfBackup != null) TryDelete(reversedDxfBackup);
                }
            }
            catch (Exception ex) {
                // Classification order matters. A write denial after the write-back began wins
                // first. Otherwise, a failure before the scratch copy finished is a start failure,
                // then the locked-file signature is checked, and anything else is a reverse
                // failure.
                var msg = ex.GetType().Name + ": " + ex.Message;
                // A write denial during the write-back means the file is read-only or the user
                // has no save permission.
                if (fileMutated && FailureMarks.IsWriteDenied(ex)) {
                    Diag.Error("fix_text", "dwg", DiagReason.reverse_failed, ex);
                    return new DwgReverseResult(dwgPath, 0, 0, null,
                                                "the DWG is read-only or not writable [file_readonly]");
                }
                Diag.Error("fix_text", "dwg", !consoleStarted ? DiagReason.start_failed
                              : FixErrorClassifier.ReasonCode(msg) == "file_locked" ? DiagReason.file_locked
                              : DiagReason.reverse_failed, ex);
                return new DwgReverseResult(dwgPath, 0, 0, null, msg);
            }
        }

        // ---- IDwgDxfExporter: plain DXF export, no LISP ----

        /// <summary>Export DWG → intermediate DXF via accoreconsole DXFOUT: copy the DWG to a scratch
        /// path (never save into the DWG folder), run the DXFOUT script, confirm the .dxf exists. Same
        /// loose-end guards as <see cref="Reverse"/> (file-lock probe, console presence, timeout) but
        /// minimal — no in-place edit script, no xref/font inspection. On failure: null + a user-safe
        /// <paramref name="error"/> reason. Caller owns (and deletes) the returned scratch file.</summary>
        public string? ExportToDxf(string dwgPath, out string? error)
         {
            error = null;
            try {
                if (string.IsNullOrWhiteSpace(dwgPath) || !File.Exists(dwgPath)) {
                    error = "source DWG not found";
                    Diag.Error("fix_text", "dwg", DiagReason.source_missing);
                    return null;
                }
                var probe = FailureMarks.ReadProbeError(dwgPath);
                if (probe != null) {
                    error = probe;
                    Diag.Error("fix_text", "dwg", FailureMarks.Has(probe, " [file_locked]") ? DiagReason.file_locked : DiagReason.probe_failed);
                    return null;
                }
                if (!File.Exists(_accoreConsole)) {
                    error = "accoreconsole.exe not found: " + _accoreConsole;
                    Diag.Error("fix_text", "dwg", DiagReason.not_found);
                    return null;
                }

                // Unlike Reverse, this always uses the shared temp folder and takes no tempDir.
                var tempRoot = Path.Combine(Path.GetTempPath(), "garvavel-dwg");
                Directory.CreateDirectory(tempRoot);
                var stem = "vitctb_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                var scratchDwgIn = Path.Combine(tempRoot, stem + "-in.dwg");
                var dxfOut       = Path.Combine(tempRoot, stem + ".dxf");
                CopyToScratch(dwgPath, scratchDwgIn);
                try {
                    if (!RunAccoreScript(scratchDwgIn, BuildDxfOutScript(dxfOut), out var e))
                        { error = "DWG→DXF failed: " + e; Diag.Error("fix_text", "dwg", DiagReason.dwg_convert_failed); return null; }
                    if (!File.Exists(dxfOut)) {
                        error = "DWG→DXF produced no file" + (LastRunAlert ? AlertMark : "") + ". console: " + LastConsoleTail;
                        Diag.Error("fix_text", "dwg", DiagReason.no_output_file);
                        return null;
                    }
                    // On success the DXF is left in place, and the caller must delete it. Only the
                    // scratch input is removed here.
                    return dxfOut;
                } finally {
                    TryDelete(scratchDwgIn);
                }
            }
            catch (Exception ex) {
                error = ex.GetType().Name + ": " + ex.Message;
                Diag.Error("fix_text", "dwg", DiagReason.dwg_convert_failed, ex);
                return null;
            }
        }

        // ---- accoreconsole: just another AutoCAD session, with a scripted command ----
        //   • /i input file; script via /s <path>.  NEVER /b here.
        //   • FILEDIA 0 + DXFOUT, then FILEDIA 1 + QUIT Y.
        //   • Drain stdout+stderr while waiting — never WaitForExit before reading.
        //   • PATH: strip Autodesk Shared\Components\ entries from the child's PATH.

        /// <summary>Joins the captured console lines for classification.</summary>
        private static string RingText(LinkedList<string> tail, object tailLock) {
            lock (tailLock) return string.Join("\n", tail);
        }

        private bool RunAccoreScript(string inputFile, string scriptBody, out string? error)
        {
            error = null;
            // Reset before any work, so an alert from an earlier run never marks this run's error.
            LastRunAlert = false;
            var scriptPath = Path.Combine(Path.GetTempPath(),
                "vit_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".scr");
            // Paths embedded in the script must be plain ASCII, because ASCIIEncoding writes '?'
            // for any other character.
            File.WriteAllText(scriptPath, scriptBody, new System.Text.ASCIIEncoding());
            try {
                var tail = new LinkedList<string>();
                var tailLock = new object();

                // Called from both the stdout and the stderr event handlers, which can fire on
                // different threads, hence the lock around the shared ring.
                void Capture(string? line) {
                    line = ConsoleTailClassifier.Normalize(line);
                    if (string.IsNullOrWhiteSpace(line)) return;
                    lock (tailLock) { tail.AddLast(line.Trim()); if (tail.Count > 40) tail.RemoveFirst(); }
                }

                var psi = new ProcessStartInfo {
                    FileName = _accoreConsole,
                    // /i input drawing, /s script; no /b.
                    Arguments = "/i \"" + inputFile + "\" /s \"" + scriptPath + "\"",
                    // A null WorkingDirectory falls back to the host's current directory; run in the
                    // console's own folder instead.
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(_accoreConsole) ?? "",
                    CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                };
                // The child's environment starts as a copy of this process's environment. Only
                // PATH is replaced.
                psi.EnvironmentVariables["PATH"] = SanitizeAccorePath(Environment.GetEnvironmentVariable("PATH"), out var removed);
                if (removed > 0)
                    GarvavelLog.Write("accore.path", string.Format("removed {0} Autodesk shared-component entr(y/ies) from the child PATH", removed));
                var tStart = DateTime.UtcNow;
                using var p = Process.Start(psi);
                // Process.Start returns null when no new process was started.
                if (p == null) { error = "could not start accoreconsole"; Diag.Error("fix_text", "dwg", DiagReason.start_failed); return false; }
                p.OutputDataReceived += (_, ev) => Capture(ev.Data);
                p.ErrorDataReceived  += (_, ev) => Capture(ev.Data);
                // Both pipes are read asynchronously before waiting. A child that fills an unread
                // pipe buffer would block and never exit.
                p.BeginOutputReadLine(); p.BeginErrorReadLine();
                // 5 * 60 * 1000 = 300000 ms. On timeout the process is killed; a Kill failure is
                // ignored, since the process may already have exited.
                if (!p.WaitForExit(5 * 60 * 1000)) {
                    try { p.Kill(); } catch { }
                    error = "accoreconsole timed out (>5 min). " + TailText(tail, tailLock);
                    Diag.Error("fix_text", "dwg", DiagReason.timeout);
                    return false;
                }
                // LastConsoleTail is updated only when the console exits within the timeout.
                LastConsoleTail = TailText(tail, tailLock);
                // The classifier sees the full unfiltered ring, while error messages use
                // TailText's filtered last six lines.
                var tailSignals = ConsoleTailClassifier.Classify(RingText(tail, tailLock));
                LastRunAlert = Array.IndexOf(tailSignals, "acad_alert") >= 0;
                GarvavelLog.Write("accore.run", "exit=" + p.ExitCode + " ms=" + (long)(DateTime.UtcNow - tStart).TotalMilliseconds + " tail=" + string.Join(",", tailSignals));
                if (p.ExitCode != 0) {
                    error = $"accoreconsole exit code {p.ExitCode}" + (LastRunAlert ? AlertMark : "") + ". " + TailText(tail, tailLock);
                    // A non-zero exit with an alert in the output is reported as process_error,
                    // and without one as exit_code_nonzero.
                    Diag.Error("fix_text", "dwg", LastRunAlert ? DiagReason.process_error : DiagReason.exit_code_nonzero);
                    return false;
                }
                return true;
            } finally {
                TryDelete(scriptPath);
            }
        }

        /// <summary>
        /// Each CRLF acts as Enter at the command prompt. FILEDIA 0 makes DXFOUT take the quoted
        /// file name from the script instead of a dialog, and the quotes keep paths with spaces
        /// intact. FILEDIA is set back to 1 before QUIT.
        /// </summary>
        private static string BuildDxfOutScript(string outDxfPath) =>
            "FILEDIA\r\n0\r\n" +
            "DXFOUT\r\n\"" + outDxfPath + "\"\r\n16\r\n" +
            "FILEDIA\r\n1\r\nQUIT\r\nY\r\n";

        /// <summary>Sample the AC1xxx header of the source DWG to pick the save-as version.</summary>
        public static string DetectSaveAsVersion(string dwgPath)
        {
            try {
                var header = new byte[6];
                // FileShare.ReadWrite lets the header be read while another process holds the
                // drawing open for writing.
                using (var fs = new System.IO.FileStream(dwgPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)) {
                    // A short read must NOT be taken for a version: fall back to the default.
                    if (fs.Read(header, 0, 6) < 6) return "2018";
                }
                var text = System.Text.Encoding.ASCII.GetString(header);
                switch (text) {
                    case "AC1032": return "2018";
                    case "AC1027": return "2013";
                    case "AC1024": return "2010";
                    case "AC1021": return "2007";
                    case "AC1018": return "2004";
                    case "AC1015": return "2000";
                    default: return "2018";
                }
            } catch (Exception ex) { Diag.Error("fix_text", "dwg", DiagReason.save_version_unknown, ex); return "2018"; }
        }

        private static long SafeLength(string path) {
            // Returns 0 when the size cannot be read, and that 0 is what the entity-loss guard
            // receives.
            try { return new System.IO.FileInfo(path).Length; }
            catch (Exception ex) { Diag.Error("fix_text", "dwg", DiagReason.size_read_failed, ex); return 0; }
        }

        /// <summary>
        /// Resolve one xref name to every plausible file: the name as given (rooted, or relative to
        /// the host DWG's folder), then its bare file name in the host folder.
        /// </summary>
        private static IEnumerable<string> ResolveXrefCandidates(string xref, string hostFolder)
        {
            // Candidate order: the name as given (rooted, or relative to the host folder), then
            // its bare file name in the host folder. For example, xref "sub\a" in host H yields
            // H\sub\a.dwg, H\sub\a.dxf, H\a.dwg, H\a.dxf.
            foreach (var c in WithDwgExt(Path.IsPathRooted(xref)
                ? xref : Path.Combine(hostFolder, xref)))
                yield return c;
            foreach (var c in WithDwgExt(Path.Combine(hostFolder, Path.GetFileName(xref))))
                yield return c;
        }

        private static IEnumerable<string> WithDwgExt(string path)
        {
            // Return the path as-is when it already names one of the supported XREF formats,
            // suffix only otherwise.
            var ext = Path.GetExtension(path);
            // A path already ending in .dwg or .dxf (any case) is tried once, unchanged. "a.bak"
            // becomes "a.bak.dwg" and "a.bak.dxf".
            if (string.Equals(ext, ".dwg", StringComparison.OrdinalIgnoreCase)
             || string.Equals(ext, ".dxf", StringComparison.OrdinalIgnoreCase)) { yield return path; yield break; }
            yield return path + ".dwg";
            yield return path + ".dxf";
        }

        private static void TryDelete(string path) => ScratchFile.Delete(path);

        private static void CopyToScratch(string source, string scratchCopy)
        {
            ScratchFile.Copy(source, scratchCopy);
        }

        private static string TailText(LinkedList<string> tail, object tailLock)
        {
            List<string> lines;
            lock (tailLock) { lines = new List<string>(tail); }
            var kept = new List<string>(lines.Count);
            foreach (var ln in lines) {
                // Echoed script lines arrive as "Command: <text>" — normalize so the
                // startup/banner denylist matches regardless of how the console decorates a line.
                var s = ln;
                if (s.Length == 0) continue;
                // The "Command:" prefix is stripped first, so the noise filters below also match
                // echoed lines.
                if (s.StartsWith("Command:", StringComparison.OrdinalIgnoreCase))
                    s = s.Substring("Command:".Length).Trim();
                if (s.Length == 0) continue;
                // Startup preamble (AutoCAD banner, sysvar monitor lines, the "Regenerating model"
                // line) is routine noise, not the diagnostic. Drop the known noise and keep the
                // rest in order so the real engine error survives.
                if (s.IndexOf("SYSVARMONITOR", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (s.IndexOf("Regenerating", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (s.StartsWith("AutoCAD ", StringComparison.OrdinalIgnoreCase) &&
                    s.IndexOf("Core Engine", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                kept.Add(s);
            }
            // This placeholder is returned when every captured line was noise or nothing was
            // captured.
            if (kept.Count == 0) return "(no diagnostic output captured)";
            var n = Math.Min(6, kept.Count);
            return "accoreconsole said: " + string.Join(" | ", kept.GetRange(kept.Count - n, n));
        }

        /// <summary>What the intermediate DXF shows: resolved xref files, SHX fonts, the entity count
        /// and whether proxy entities were present.</summary>
        internal sealed class DxfInspection {
            public List<string> Xrefs { get; } = new List<string>();
            public List<string> ShxFonts { get; } = new List<string>();
            /// <summary>-1 = unreadable intermediate. >= 0 = count of top-level entities plus every
            /// block's direct entities.</summary>
            public int EntityCount { get; set; } = -1;
            public bool HadProxyObjects { get; set; }
        }

        /// <summary>Inspect the intermediate DXF IN MEMORY: xref files the block names resolve to, the
        /// STYLE table's SHX fonts, and the entity count. Never throws: an unreadable file leaves the
        /// defaults in place.</summary>
        internal static DwgReverseService.DxfInspection InspectIntermediateDxf(string dxfPath, string? hostFolder)
        {
            var res = new DwgReverseService.DxfInspection();
            try {
                var seenXref = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var seenShx = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var fs = new System.IO.FileStream(dxfPath, System.IO.FileMode.Open,
                                                         System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)) {
                    var file = DxfFile.Load(fs);
                    int entities = 0; bool proxy = false;
                    // Nulls are counted too, since the increment comes before the null check. A
                    // proxy is recognized only by "Proxy" in the entity's type name.
                    foreach (var ent in file.Entities) { entities++; if (!proxy && ent != null && ent.GetType().Name.IndexOf("Proxy", StringComparison.OrdinalIgnoreCase) >= 0) proxy = true; }
                    foreach (var block in file.Blocks) {
                        if (block == null) continue;
                        // Only a block's direct entities are counted; nested block references add
                        // no entities of their own here.
                        if (block.Entities != null) foreach (var ent in block.Entities) { entities++; if (!proxy && ent != null && ent.GetType().Name.IndexOf("Proxy", StringComparison.OrdinalIgnoreCase) >= 0) proxy = true; }
                        var xname = block.XrefName;
                        // Xrefs are resolved only when the host folder is known; otherwise the
                        // list stays empty.
                        if (!string.IsNullOrWhiteSpace(xname) && !string.IsNullOrEmpty(hostFolder)) {
                            foreach (var c in ResolveXrefCandidates(xname, hostFolder!)) {
                                if (!File.Exists(c)) continue;
                                var full = Path.GetFullPath(c);
                                // Only the first existing candidate counts. If its full path is
                                // already recorded, because another block names the same file, the
                                // search stops without adding a duplicate.
                                if (!seenXref.Add(full)) break;
                                res.Xrefs.Add(full);
                                break;
                            }
                        }
                    }
                    foreach (var ds in file.Styles) {
                        AddShx(ds?.PrimaryFontFileName, seenShx, res.ShxFonts);
                        AddShx(ds?.BigFontFileName, seenShx, res.ShxFonts);
                    }
                    // EntityCount and HadProxyObjects are set only after the whole file is walked.
                    // Any exception earlier leaves EntityCount at -1 and HadProxyObjects false.
                    res.EntityCount = entities;
                    res.HadProxyObjects = proxy;
                }
            } catch (Exception ex) { Diag.Error("fix_text", "dwg", DiagReason.inspect_failed, ex); } // file unreadable: never crash the command
            return res;
        }

        private static void AddShx(string? font, HashSet<string> seen, List<string> into) {
            if (string.IsNullOrWhiteSpace(font)) return;
            var name = font!.Trim();
            // Real TTFs in the same field stay out of the SHX install guidance.
            var ext = Path.GetExtension(name);
            if (ext.Equals(".ttf", StringComparison.OrdinalIgnoreCase)
             || ext.Equals(".otf", StringComparison.OrdinalIgnoreCase)
             || ext.Equals(".ttc", StringComparison.OrdinalIgnoreCase)) return;
            // SHX fonts may be stored without the extension; normalize to "<name>.shx".
            if (string.IsNullOrEmpty(ext)) name = name + ".shx";
            else if (!ext.Equals(".shx", StringComparison.OrdinalIgnoreCase)) return;
            // Deduplication ignores case, so "romans" and "ROMANS.SHX" are listed once, in the
            // spelling seen first.
            if (seen.Add(name)) into.Add(name);
        }

        /// <summary>Child-console PATH with every Autodesk Shared\Components entry removed;
        /// <paramref name="removed"/> counts the dropped entries.</summary>
        public static string SanitizeAccorePath(string? hostPath, out int removed)
        {
            removed = 0;
            // Null or empty input gives an empty PATH and removed = 0.
            if (string.IsNullOrEmpty(hostPath)) return "";
            var keep = new List<string>();
            foreach (var entry in hostPath!.Split(';')) {
                // Empty entries are dropped, so the result never contains ";;" or a trailing ';'.
                if (entry.Length == 0) continue; // trailing/double ';'
                // For example, "A;X\Autodesk Shared\Components\y;;B" gives "A;B" with removed = 1.
                // The match needs the trailing backslash, so an entry ending in "Autodesk
                // Shared\Components" is kept.
                if (entry.IndexOf(AutodeskSharedComponents, StringComparison.OrdinalIgnoreCase) >= 0) removed++;
                else keep.Add(entry);
            }
            return string.Join(";", keep.ToArray());
        }

        private const string AutodeskSharedComponents = "Autodesk Shared\\Components\\";

        /// <summary>
        /// True when the last RunAccoreScript call's console output was classified as an AutoCAD
        /// alert; callers then append <see cref="AlertMark"/> to the error.
        /// </summary>
        internal bool LastRunAlert { get; private set; }
    }
}

namespace Garvavel.Core.Dwg
{
    /// <summary>One TEXT/MTEXT entity read from a DXF: its value, position, height, rotation,
    /// layer and text style.</summary>
    public sealed class DxfTextEntry
    {
        public DxfTextEntry(string value, double x, double y, double z, double height, double rotationRadians, string layer, string styleName)
        {
            Value = value; X = x; Y = y; Z = z; Height = height;
            RotationRadians = rotationRadians; Layer = layer; StyleName = styleName;
        }
        public string Value { get; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Height { get; }
        public double RotationRadians { get; }
        public string Layer { get; }
        public string StyleName { get; }
    }
}
