using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Garvavel.Core.Dwg;
using Garvavel.Core.Dwg.Engine;
using Garvavel.Core.Licensing;

namespace Garvavel.DwgEngine.Host
{
    /// <summary>
    /// The engine host EngineHostClient runs: one verb per process, the outcome as the exit code
    /// (EngineHostExitCodes) and one JSON line on stdout with the keys the client reads. Core's
    /// HostLicenseGate runs before any engine work: a refusal answers NotLicensed with its reason
    /// as "detail"; a trial use reserved for the run is kept when the run succeeds (reported as
    /// "trial_committed") and given back when it fails.
    /// </summary>
    internal static class Program
    {
        private const string Usage =
            "usage: dxfout <src.dwg> <out.dxf> | apply <src.dwg> <plan> <out.dwg> [--force-rebuild]" +
            " | selfcheck <src.dwg> <out.dwg> <plan> | probe <src.dwg>";

        /// <summary>This run's licence verdict; a reservation it holds is settled by Reply.</summary>
        private static HostLicenseGate.Verdict _gate;

        private static int Main(string[] args)
        {
            string verb = args.Length > 0 ? args[0] : "";
            try
            {
                switch (verb)
                {
                    case "dxfout" when args.Length == 3:
                        if (!Licensed(false, args[1])) return NotLicensed(verb);
                        VitDwgEngine.ExportDxf(args[1], args[2]);
                        return Reply(verb, EngineHostExitCodes.Ok);
                    case "apply" when args.Length == 4 || args.Length == 5 && args[4] == "--force-rebuild":
                        if (!Licensed(true, args[1])) return NotLicensed(verb);
                        ApplyResult r = VitDwgEngine.ApplyPlan(args[1], ReadPlan(args[2]), args[3], args.Length == 5);
                        return Reply(verb, r.ExitCode, r.Error);
                    case "selfcheck" when args.Length == 4:
                        // A check of a run's output charges nothing: the gate decision only.
                        if (!(_gate = HostLicenseGate.Evaluate()).Allowed) return NotLicensed(verb);
                        SelfCheckReport rep = VitDwgEngine.SelfCheck(args[1], args[2], ReadPlan(args[3]));
                        return rep.Pass ? Reply(verb, EngineHostExitCodes.Ok)
                            : Reply(verb, EngineHostExitCodes.SelfCheckFailed, string.Join("; ", rep.Details.Take(3)));
                    case "probe" when args.Length == 2:
                        if (!Licensed(false, args[1])) return NotLicensed(verb);
                        return Probe(args[1]);
                    default:
                        return Reply(verb, EngineHostExitCodes.Usage, Usage);
                }
            }
            catch (Exception ex)
            {
                bool locked = FailureMarks.IsLock(ex);
                return Reply(verb, CodeOf(ex, locked), ex.Message, locked: locked);
            }
        }

        /// <summary>
        /// Evaluates the licence and, on a trial, reserves one use for this input. An applying run
        /// may finish on the credit an earlier non-applying run of the same input left.
        /// </summary>
        private static bool Licensed(bool apply, string src)
        {
            _gate = HostLicenseGate.EvaluateAndReserve(apply, () => FileSha(src));
            return _gate.Allowed;
        }

        private static int NotLicensed(string verb) => Reply(verb, EngineHostExitCodes.NotLicensed, _gate.Reason, detail: _gate.Reason);

        private static string FileSha(string path)
        {
            using (var sha = SHA256.Create())
            using (var f = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "");
        }

        private static int CodeOf(Exception ex, bool locked)
        {
            if (ex is FormatException) return EngineHostExitCodes.BadPlan;
            if (ex is DwgUnsupportedException) return EngineHostExitCodes.Unsupported;
            if (ex is FileNotFoundException || ex is DirectoryNotFoundException) return EngineHostExitCodes.InputMissing;
            return locked ? EngineHostExitCodes.LoadFailed : EngineHostExitCodes.Failed;
        }

        /// <summary>A plan file as HostPipelineReverseService writes it (VitPlanFile, UTF-8).</summary>
        private static List<DwgTextEdit> ReadPlan(string path) => VitPlanFile.Parse(File.ReadAllText(path, Encoding.UTF8));

        /// <summary>Exports a scratch DXF and classifies it read-only, as the add-in's content check
        /// does for a DXF link.</summary>
        private static int Probe(string src)
        {
            string dxf = Path.Combine(Path.GetTempPath(), "garvavel-probe-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".dxf");
            try
            {
                VitDwgEngine.ExportDxf(src, dxf);
                DxfReverseResult r = new DxfTextReverser(false, true, null).ProbeReadOnly(dxf);
                string status = !r.Success ? "unchecked" : r.Reversed > 0 ? "broken_hebrew" : "clean";
                return Reply("probe", EngineHostExitCodes.Ok, status: status);
            }
            finally
            {
                try { if (File.Exists(dxf)) File.Delete(dxf); } catch { }
            }
        }

        private static int Reply(string verb, int code, string error = null, string status = null, bool locked = false, string detail = null)
        {
            var sb = new StringBuilder("{\"verb\":").Append(Json(verb))
                .Append(",\"status\":").Append(Json(status ?? EngineHostExitCodes.Name(code)));
            if (code != EngineHostExitCodes.Ok && error != null) sb.Append(",\"error\":").Append(Json(error));
            if (detail != null) sb.Append(",\"detail\":").Append(Json(detail));
            if (locked) sb.Append(",\"locked\":true");
            if (_gate.Reserved)
            {
                if (code == EngineHostExitCodes.Ok) sb.Append(",\"trial_committed\":true");
                else HostLicenseGate.RefundTrialUse(_gate.Reservation);
                _gate = default(HostLicenseGate.Verdict);
            }
            Console.Out.WriteLine(sb.Append('}').ToString());
            return code;
        }

        /// <summary>A JSON string; everything outside printable ASCII is \u-escaped, so the line reads
        /// the same whatever encoding the console uses.</summary>
        private static string Json(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20 || c > 0x7E) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
