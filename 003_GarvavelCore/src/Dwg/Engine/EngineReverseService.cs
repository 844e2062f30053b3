using System;
using System.IO;
using System.Linq;
using System.Text;
using Garvavel.Core.State;
using Garvavel.Core.Verify;

namespace Garvavel.Core.Dwg.Engine
{
    /// <summary>
    /// The adapter: the reverse service's IDwgPipelineHost over IEngineHost, with a
    /// fallback to accoreconsole when the host run fails. A licence refusal, a locked or
    /// unreadable source and a refused swap are answers of their own and never fall back.
    /// </summary>
    public sealed class EngineReverseService : IDwgReverser, IDwgDxfExporter
    {
        /// <summary>
        /// Every run builds a fresh HostAdapter around this host, so a failure recorded by one file
        /// never leaks into the next.
        /// </summary>
        private readonly IEngineHost _host;
        private readonly DxfTextReverser _reverser;
        /// <summary>
        /// May be null; when it is, engine failures become refusal text instead of a second
        /// attempt.
        /// </summary>
        private readonly IDwgReverser _fallback;

        public EngineReverseService(IEngineHost host, DxfTextReverser reverser, IDwgReverser fallback = null)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _reverser = reverser ?? throw new ArgumentNullException(nameof(reverser));
            _fallback = fallback;
        }

        /// <summary>Whether AutoCAD is still there to fall back on (false in Sweden).</summary>
        public bool HasFallback => _fallback != null;

        /// <summary>
        /// Order matters: read-only and read-probe verdicts come before any engine run, so a file
        /// that cannot be read or written never starts the host or the fallback.
        /// </summary>
        public DwgReverseResult Reverse(string dwgPath, string tempDir = null)
        {
            if (string.IsNullOrWhiteSpace(dwgPath)) throw new ArgumentException("path required", nameof(dwgPath));
            // First: the source is opened only ever for reading (the apply
            // writes a NEW file), so exclusion HELD BY ANOTHER PROGRAM can no longer
            // fail this action - and it is doomed out of both backends, which write
            // DXF (dxfout) or read (accoreconsole) but never produce this original.
            // Permissions are a plain read-only restriction on the file itself; a
            // Read-ACCESS DENIAL is a host/engine staging failure and stays routed.
            // The SKIP decision (a declined file is not a failed one) rides the
            // action's status through NewReverseAction to the Excel log.
            if (FailureMarks.IsReadOnlyFile(dwgPath))
                return new DwgReverseResult(dwgPath, 0, 0, null, FailureMarks.ReadOnlyError);
            // A non-null probe is LockedError or NoAccessError; any other open failure returns
            // null here and the file goes on to the host.
            var probe = FailureMarks.ReadProbeError(dwgPath);
            if (probe != null)
            {
                Log("the source cannot be opened for reading (" +
                    (FailureMarks.Has(probe, FailureMarks.FileNoAccess) ? "access denied" : "locked") +
                    "); no host run, no fallback");
                return new DwgReverseResult(dwgPath, 0, 0, null, probe);
            }
            // The adapter keeps the first failed host answer, which the checks below read after
            // the pipeline returns.
            var adapter = new HostAdapter(_host);
            var service = new HostPipelineReverseService(adapter, _reverser);
            var r = service.Reverse(dwgPath, tempDir);
            // A success returns at once; nothing below applies to a file the pipeline finished.
            if (r.Success) return r;
            // A license refusal is an operator concern, not an engine fault, and must
            // never reach the AutoCAD fallback (there is none in Sweden to run, and on a
            // multi-seat machine it may legitimately be another user's seat).
            if (adapter.Failure != null && adapter.Failure.NotLicensed)
            {
                Log("the host's licence gate refused the run (" +
                    (EngineHostJson.GetString(adapter.Failure.Json, "detail") ?? "not_licensed") + "); no fallback");
                Garvavel.Core.Diagnostics.Diag.Error("fix_text", "engine",
                    Garvavel.Core.Diagnostics.DiagReason.engine_not_licensed, null, null);
                return new DwgReverseResult(dwgPath, 0, 0, null, "the engine host's licence gate refused the run [not_licensed]");
            }

            // A file that could not be READ at all - a
            // locked file surfaces from accoreconsole as a command failure no one types
            // (the OpenFileDialog accepts locks; the old all-files listing hid them) -
            // is an access failure, not an engine fault: its own mark, which makes
            // NewReverseAction type it failed exactly as the tlhe deny-list types
            // file_damaged, and the hotfix's backstop tokens reclassify a residual
            // e.Reversing-output exception the same way.
            if (service.LastFault != null && FailureMarks.IsLock(service.LastFault)
                || adapter.Failure != null && adapter.Failure.Locked)
                return new DwgReverseResult(dwgPath, 0, 0, null, FailureMarks.LockedError);
            // The swap refused for ACCESS on a writable-by-record source is the
            // system's fault (an antivirus lock the lock probe lost the race to), NOT a
            // declined file, so a "the card's SN is not writable" story is a lie - say
            // what actually happened, every time, NEVER as a read-only stamp.
            if (service.LastFault != null && service.SwapStarted && FailureMarks.IsWriteDenied(service.LastFault))
            {
                Log("the swap onto the original was refused (" + service.LastFault.GetType().Name +
                    "); not writable, no fallback");
                return new DwgReverseResult(dwgPath, 0, 0, null, FailureMarks.ReadOnlyError);
            }

            // A run with no host failure, no caught fault and no reverse failure is a finished
            // verdict (for example, nothing to edit), so it is returned without logging or
            // fallback.
            if (adapter.Failure == null && service.LastFault == null && !service.ReverseFailed)
                return r; // decided file - spend nothing, say nothing.

            // The host answer is preferred over the pipeline error text, because it carries the
            // engine's own name and detail.
            var detail = adapter.Failure?.ToString() ?? r.Error ?? "engine pipeline fault";

            Log("engine failed (" + (adapter.Failure?.Name ?? service.LastFault?.GetType().Name ?? (service.ReverseFailed ? "reverse_failed" : "?")) +
                "), " + (_fallback != null ? "falling back to accoreconsole" : "no AutoCAD to fall back on") + ": " + detail);

            // The fallback gets the original path and temp dir; a refused or failed host run left
            // the source unchanged, so the second backend starts from the same file.
            if (_fallback != null)
                return _fallback.Reverse(dwgPath, tempDir);

            // With no fallback, Refusal marks the text engine_refused or engine_failed, depending
            // on whether the host answer says Refused.
            return new DwgReverseResult(dwgPath, 0, 0, null, Refusal(adapter.Failure, detail));
        }

        public string ExportToDxf(string dwgPath, out string error)
        {
            return ExportToDxf(dwgPath, out error, out _);
        }

        /// <summary>
        /// Returns the DXF path or null, never both null and an empty error. engineDxf is true only
        /// when the host wrote the file, never when the fallback did.
        /// </summary>
        public string ExportToDxf(string dwgPath, out string error, out bool engineDxf)
        {
            error = null;
            engineDxf = false;
            // A missing source is reported before the probe, so the probe only ever sees a file
            // that existed a moment ago.
            if (string.IsNullOrWhiteSpace(dwgPath) || !File.Exists(dwgPath)) { error = "source DWG not found"; return null; }
            var probe = FailureMarks.ReadProbeError(dwgPath);
            if (probe != null) { error = probe; return null; }

            var dir = Path.Combine(Path.GetTempPath(), "garvavel-dwg");
            Directory.CreateDirectory(dir);
            // Eight hex characters of a new GUID keep parallel exports in the shared temp folder
            // from colliding on a name.
            var dxf = Path.Combine(dir, "vitctb_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".dxf");

            // The same post-answer DXF check as DwgToDxf - dxfout
            // has now been observed to exit 0 while the file on disk is not a DXF.
            var o = HostAdapter.Checked(HostAdapter.Safe(() => _host.DxfOut(dwgPath, dxf)), dxf);
            // Ok here means the host exited well and the written file passed the DXF readability
            // check.
            if (o.Ok)
            {
                // The hosted license path holds SN files it may bill for.
                NoteTrialCharge(o);
                engineDxf = true; // read the DXF CLOSED-WORLD - never an AutoCAD cruise
                return dxf;
            }
            // A failed or unreadable export is deleted before any fallback runs, so no
            // half-written DXF stays in the temp folder.
            TryDelete(dxf);
            if (o.Locked)
            {
                error = "the DWG is held open by another program [" + FailureMarks.FileLocked.Trim() + "]";
                return null;
            }
            if (o.NotLicensed)
            {
                Log("the host's licence gate refused dxfout (" +
                    (EngineHostJson.GetString(o.Json, "detail") ?? "not_licensed") + "); no fallback");
                Garvavel.Core.Diagnostics.Diag.Error("ctb", "engine",
                    Garvavel.Core.Diagnostics.DiagReason.engine_not_licensed, null, null);
                error = "the engine host's licence gate refused the run [not_licensed]";
                return null;
            }
            Log("engine dxfout failed (" + o.Name + "): " + o + (_fallback is IDwgDxfExporter ? " - falling back to accoreconsole" : " - no AutoCAD to fall back on"));
            // The fallback is used only when it also exports DXF; its two-argument overload leaves
            // engineDxf false.
            if (_fallback is IDwgDxfExporter f)
                return f.ExportToDxf(dwgPath, out error);
            error = Refusal(o, o.ToString());
            return null;
        }

        private static void NoteTrialCharge(EngineHostResult r)
        {
            // Only an explicit true counts; a missing or false trial_committed field records no
            // charge.
            if (EngineHostJson.GetBool(r.Json, "trial_committed") == true)
                Garvavel.Core.Licensing.HostTrialCharges.Note();
        }

        private static string Refusal(EngineHostResult r, string detail)
        {
            // The bracketed marks come from FailureMarks, so the status typing can find them with
            // Has().
            var status = r != null && r.Refused ? " [" + FailureMarks.EngineRefused.Trim() + "]"
                                                : " [" + FailureMarks.EngineFailed.Trim() + "]";
            return (r != null && r.Refused
                ? "the engine declined this file"
                : "the engine could not process this file")
                + " (" + (r?.Name ?? "fault") + "; " + detail + "). The file was not changed." + status;
        }

        private static void Log(string msg)
        {
            try { GarvavelLog.Write("engine.fallback", msg); } catch { }
        }

        private static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }

        /// <summary>
        /// Turns IEngineHost answers into the IDwgPipelineHost bool/error shape. It checks each
        /// file the host says it wrote, and records the first failure.
        /// </summary>
        private sealed class HostAdapter : IDwgPipelineHost
        {
            private readonly IEngineHost _host;
            public EngineHostResult Failure;
            /// <summary>
            /// Output larger than 1.5 times the source is treated as a failed apply; for example, a
            /// 10 MB source with a 16 MB output is rejected.
            /// </summary>
            internal const double OutputRatioCeiling = 1.5;
            public HostAdapter(IEngineHost host) { _host = host; }

            public bool DwgToDxf(string dwgPath, string dxfPath, out string error) =>
                Done(Checked(Safe(() => _host.DxfOut(dwgPath, dxfPath)), dxfPath), out error);

            public bool ApplyEdits(string dwgPath, string planPath, string outDwgPath, out string error) =>
                Done(CheckedDwg(Safe(() => _host.Apply(dwgPath, planPath, outDwgPath, forceRebuild: false)), dwgPath, outDwgPath), out error);

            // Twice the whole fleet stopped - a protocol/IO exception on the
            // PIPE thread killed the process at finalisation (.NET's unobserved-exception
            // rule) and .NET 4+ no longer blocks finalisers - so the pipeline outcome is
            // carried and delivered to the waiting pipe call as an answer.
            internal static EngineHostResult Safe(Func<EngineHostResult> call)
            {
                // Any exception from the host call becomes a failed answer with exit code 1, so
                // callers only ever handle results.
                try { return call(); }
                catch (Exception ex) { return new EngineHostResult(EngineHostExitCodes.Failed, false, ex.GetType().Name + ": " + ex.Message, ""); }
            }

            /// <summary>A host answer is only as good as the file it left behind -
            /// a readable DXF (or at least one with an ENTITIES table) is the whole contract.</summary>
            internal static EngineHostResult Checked(EngineHostResult r, string dxfPath)
            {
                if (!r.Ok) return r;
                // A zero exit with an unreadable file becomes code 6, keeping the original Json so
                // the licence and trial fields stay readable.
                if (EngineDxfCheck.IsReadable(dxfPath, out var why)) return r;
                return new EngineHostResult(EngineHostExitCodes.WriteFailed, false, "engine dxfout exited 0 but wrote an unreadable DXF: " + why, r.Json);
            }

            /// <summary>The DWG counterpart of DXF Checked - a host apply that
            /// exits 0 while its OUTPUT is missing, empty, a stub, or of a different DWG
            /// version than the source is the same lie, and it would become pipeline work:
            /// only a verdict of OK may ship an .after.dwg - anything
            /// else is the failed status, the source untouched.</summary>
            internal static EngineHostResult CheckedDwg(EngineHostResult r, string srcPath, string outPath)
            {
                if (!r.Ok) return r;
                string why = null;
                try
                {
                    var o = new FileInfo(outPath);
                    // The source length is read first; if it fails, the IOException path reports
                    // the output as not checkable.
                    long srcLen = new FileInfo(srcPath).Length;
                    if (!o.Exists) why = "no output file";
                    else if (o.Length < 6) why = "output is " + o.Length + " bytes";
                    else
                    {
                        var a = Head(srcPath); var b = Head(outPath);
                        // The first six bytes of source and output must match exactly, so an
                        // output written in another DWG version is rejected.
                        if (!a.SequenceEqual(b)) why = "output does not start with the source's version magic";
                        else
                        {
                            // Shrink-only floor (the .after.dxf MIRROR of the
                            // .after.dwg floor): FixGuard's DWG 0.65, not 0.6045 - a host
                            // keeps an overwritten entity's proxy body, and a 0.60 floor let
                            // such an output reach the original. A GROWTH guard exists only
                            // here: the rewrite shrank every measured file (ratio <= 1), the
                            // MIRROR regenerates SHX geometry into larger entities and proved
                            // YELLOW on 16 cards (ratio up to 1.89, and the only evidence
                            // ran 1.44), so ratio > 1.5 means the apply EXPANDED the file - a
                            // LIE, not an evidence-grade drawing.
                            if (srcLen > 0 && (double)o.Length / srcLen < FixGuard.SizeRatioFloor)
                                why = "output is " + o.Length + " bytes, the source " + srcLen + " (below the FixGuard floor " + FixGuard.SizeRatioFloor + ")";
                            else if (srcLen > 0 && (double)o.Length / srcLen > OutputRatioCeiling)
                                why = "output is " + o.Length + " bytes, the source " + srcLen + " (above the ceiling " + OutputRatioCeiling + ")";
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Only IO and access errors are turned into a verdict; any other exception
                    // propagates to the pipeline's catch.
                    why = "output cannot be checked: " + ex.GetType().Name;
                }
                if (why == null) return r;
                return new EngineHostResult(EngineHostExitCodes.WriteFailed, false,
                    "engine apply exited 0 but its output is not a DWG of the source's version: " + why, r.Json);
            }

            private static byte[] Head(string path)
            {
                var head = new byte[6];
                // Sharing ReadWrite|Delete lets this read succeed while another process still
                // holds the file for writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    int got = 0;
                    while (got < 6)
                    {
                        // A Read may return fewer bytes than asked for, so the loop keeps reading
                        // until six bytes arrive or the stream ends.
                        int n = fs.Read(head, got, 6 - got);
                        if (n <= 0) break;
                        got += n;
                    }
                    // A short file yields a shorter array, which then fails the SequenceEqual
                    // check instead of comparing zero padding.
                    if (got < 6) Array.Resize(ref head, got);
                }
                return head;   // the reader excludes nobody
            }

            private bool Done(EngineHostResult r, out string error)
            {
                if (r.Ok)
                {
                    NoteTrialCharge(r);
                    error = null;
                    return true;
                }
                // Only the first failure is kept, so a later step cannot hide the cause that ended
                // the run.
                if (Failure == null) Failure = r;
                error = r.ToString();
                return false;
            }
        }
    }
}
