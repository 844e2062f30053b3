using System;
using System.IO;
using System.Text;
using Garvavel.Core.Io;
using Garvavel.Core.State;
using Garvavel.Core.Verify;

namespace Garvavel.Core.Dwg.Engine
{
    /// <summary>
    /// The reverse pipeline with its AutoCAD stages replaced by one
    /// apply_edits session on the host. Mirrors <see cref="DwgReverseService"/> stage for
    /// stage - export, inspect, detect, plan, apply, verify, back up, swap - so the
    /// observable contract (keys, reversal echoes, backup sibling, result shape) is one
    /// contract across both backends. Fail-data, NEVER fallback to accoreconsole.
    /// </summary>
    public sealed class HostPipelineReverseService : IDwgReverser
    {
        private readonly IDwgPipelineHost _host;
        private readonly DxfTextReverser _reverser;

        /// <summary>The outcome's cause when a RUN failed (a host outage vs a pipeline fault).</summary>
        public Exception LastFault { get; private set; }
        /// <summary>True when the DXF text reverse itself failed while the host stayed alive.</summary>
        public bool ReverseFailed { get; private set; }

        /// <summary>The edited DWG is built and the swap onto the original has
        /// BEGUN (inputs and backup already in place).</summary>
        public bool SwapStarted { get; private set; }

        public HostPipelineReverseService(IDwgPipelineHost host, DxfTextReverser reverser)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _reverser = reverser ?? throw new ArgumentNullException(nameof(reverser));
        }

        public DwgReverseResult Reverse(string dwgPath, string tempDir = null)
        {
            if (string.IsNullOrWhiteSpace(dwgPath)) throw new ArgumentException("path required", nameof(dwgPath));
            try
            {
                // A missing source returns a plain error without setting LastFault, so the engine
                // service neither reports a lock nor falls back.
                if (!File.Exists(dwgPath))
                    return new DwgReverseResult(dwgPath, 0, 0, null, "source DWG not found");

                var dir = tempDir ?? Path.Combine(Path.GetTempPath(), "garvavel-dwg");
                Directory.CreateDirectory(dir);
                // All four scratch files share one random key, so the finally block can remove
                // exactly this run's files.
                var key = "vitrd_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                var dxf = Path.Combine(dir, key + ".dxf");
                var orig = Path.Combine(dir, key + "-orig.dxf");
                var plan = Path.Combine(dir, key + "-plan.txt");
                var outDwg = Path.Combine(dir, key + "-out.dwg");
                string backup = null;
                try
                {
                    // 1. DWG -> DXF. dxfout exports incomplete sheets perfectly (no modelspace
                    // AcDbTable stub to split per layout); its HATCHes are procedural,
                    // non-associative, and safe to delete for a text reverse.
                    if (!_host.DwgToDxf(dwgPath, dxf, out var derr))
                        return new DwgReverseResult(dwgPath, 0, 0, null, "DWG→DXF failed: " + derr);

                    // Xrefs are recorded from the intermediate DXF: fixup-path NEVER walks multi-MB
                    // source binaries, and dxfout's XREF path comment and XDATA
                    // DXF-native SHX fonts name the same things the accoreconsole path records.
                    var inspection = DwgReverseService.InspectIntermediateDxf(dxf, Path.GetDirectoryName(dwgPath));
                    var xrefs = inspection.Xrefs;

                    // An untouched copy of the export is kept because the reverser edits dxf in
                    // place, and the plan is the difference between the two.
                    File.Copy(dxf, orig, overwrite: true);
                    var rr = _reverser.Reverse(dxf);
                    backup = rr.BackupPath;
                    if (!rr.Success)
                    {
                        ReverseFailed = true;
                        return new DwgReverseResult(dwgPath, 0, 0, null, "reverse failed: " + rr.Error,
                            xrefs, inspection.ShxFonts, false, rr.HebrewEvidenceFontStems);
                    }
                    var edits = DwgEditPlanBuilder.Build(orig, dxf, rr.TransliteratedHandles, rr.RightPinX10ByHandle, rr.EnglishRestyleHandles);

                    // No edits means nothing to apply: the source is never written and the backup
                    // path stays null.
                    if (edits.Count == 0)
                        return new DwgReverseResult(dwgPath, rr.EntitiesFound, 0, null, null,
                            xrefs, inspection.ShxFonts, false, rr.HebrewEvidenceFontStems);

                    // The plan is written as UTF-8 without a BOM; Parse still accepts a leading
                    // BOM on the header.
                    File.WriteAllText(plan, VitPlanFile.Serialize(edits), new UTF8Encoding(false));
                    if (!_host.ApplyEdits(dwgPath, plan, outDwg, out var aerr))
                        return new DwgReverseResult(dwgPath, rr.EntitiesFound, rr.Reversed, null,
                            "in-place edit failed: " + aerr, xrefs, inspection.ShxFonts,
                            false, rr.HebrewEvidenceFontStems);

                    // FixGuard's DWG-loss verdict, stated for the tab and
                    // the log - unknown on this backend is a statement not made, never a
                    // verdict (a silently skipped check brought back the lie).
                    bool lossGuardUnknown = !FixGuard.CheckDwgLoss(new DwgLossInfo
                    {
                        InputBytes = SafeLength(dwgPath),
                        OutputBytes = SafeLength(outDwg),
                        InputEntities = inspection.EntityCount,
                        SourceHadProxyObjects = inspection.HadProxyObjects,
                    }).Ok;
                    // The backup names SECONDS and is written by ATOMIC
                    // swap source->backup (ReplaceFileW), never File.Copy - a NAME-ONLY
                    // underwrite: the instant a second record of a
                    // syllable exists beside the original, the file is LOCKED EXCLUSIVELY
                    // and every backend
                    // then types the whole card failed. Seconds, never milliseconds - the
                    // builds order by Path.GetFileName, where millisecond stamps drift.
                    var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    var bak = dwgPath + ".before-garvavel-dwg-" + stamp + ".bak";
                    // Set just before the copy, so a write-denied fault after this point is read
                    // by the caller as a refused swap, not a lock.
                    SwapStarted = true;
                    AtomicFile.Copy(outDwg, dwgPath, bak);
                    return new DwgReverseResult(dwgPath, rr.EntitiesFound, rr.Reversed, bak, null,
                        xrefs, inspection.ShxFonts, lossGuardUnknown, rr.HebrewEvidenceFontStems);
                }
                finally
                {
                    // Scratch files are removed on every return path, including early failures,
                    // where some of them were never created.
                    TryDelete(dxf);
                    TryDelete(orig);
                    TryDelete(plan);
                    TryDelete(outDwg);
                    if (backup != null) TryDelete(backup); // ScratchFile curates its named scratch afterwards
                }
            }
            catch (Exception ex)
            {
                // Only faults thrown by a step land here; failures the host reports through false
                // return values leave LastFault null.
                LastFault = ex;
                return new DwgReverseResult(dwgPath, 0, 0, null, ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>Length before the conversion, never after - once the swap
        /// has finished the file IS the output and Old can only ever read 0.</summary>
        private static long SafeLength(string path)
        {
            // -1 marks a length that could not be read, which is distinct from a real empty file.
            try { return new FileInfo(path).Length; }
            catch { return -1; }
        }

        private static void TryDelete(string path)
        {
            // Named, tallied scratch - the activation deadline ended this loop's silence; the
            // DISPOSE steps (the backup copy) are curated by ScratchFile.CleanupConvertScratch.
            ScratchFile.Delete(path);
        }
    }
}
