/*
 * Runs the out-of-process DWG engine host for three verbs and turns each run into an
 * EngineHostResult. Every verb goes through Run. Run builds a command line, executes it through an
 * IHostProcessRunner with a timeout, takes details from the last JSON line of stdout, and checks
 * that the expected output file exists. On any failure it deletes the host's temp files and the
 * partial output. Locate finds the host executable under an add-in folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Garvavel.Core.Dwg.Engine
{
    public sealed class EngineHostClient : IEngineHost
    {
        public const string HostExeName = "Garvavel.DwgEngine.Host.exe";

        public const string FolderName = "DwgEngine";

        /// <summary>
        /// Ten minutes, expressed in milliseconds.
        /// </summary>
        public const int DefaultTimeoutMs = 600000;

        private readonly string _hostExe;
        private readonly IHostProcessRunner _runner;
        private readonly int _timeoutMs;

        public EngineHostClient(string hostExePath, IHostProcessRunner runner = null, int timeoutMs = DefaultTimeoutMs)
        {
            _hostExe = hostExePath ?? throw new ArgumentNullException("hostExePath");
            _runner = runner ?? new ProcessHostRunner();
            _timeoutMs = timeoutMs;
        }

        public static string Locate(string addinDir)
        {
            if (string.IsNullOrWhiteSpace(addinDir)) return null;
            try
            {
                // Expects the layout addinDir, then the DwgEngine folder, then the host exe;
                // returns null when the file is missing or the path is malformed.
                string p = Path.Combine(addinDir, FolderName, HostExeName);
                return File.Exists(p) ? p : null;
            }
            catch { return null; }
        }

        public EngineHostResult DxfOut(string dwgPath, string dxfPath)
        {
            return Run(dxfPath, "dxfout", dwgPath, dxfPath);
        }

        public EngineHostResult Apply(string dwgPath, string planPath, string outDwgPath, bool forceRebuild = false)
        {
            // The flag goes last and, because it starts with "--", BuildStartInfo passes it
            // unquoted.
            return forceRebuild
                ? Run(outDwgPath, "apply", dwgPath, planPath, outDwgPath, "--force-rebuild")
                : Run(outDwgPath, "apply", dwgPath, planPath, outDwgPath);
        }

        public EngineHostResult SelfCheck(string srcDwgPath, string outDwgPath, string planPath)
        {
            // With no expected output, selfcheck succeeds on its exit code alone, and nothing is
            // cleaned up when it fails.
            return Run(null, "selfcheck", srcDwgPath, outDwgPath, planPath);
        }

        private EngineHostResult Run(string expectedOutput, string verb, params string[] args)
        {
            EngineHostResult result = RunCore(expectedOutput, verb, args);
            // Cleanup runs after timeouts, nonzero exits and missing output alike, so a failed run
            // leaves no partial file at the output path.
            if (!result.Ok) CleanHostTemps(expectedOutput);
            return result;
        }

        public static void CleanHostTemps(string outputPath)
        {
            // For output C:\w\a.dxf this deletes C:\w\a.dxf.vitengine-*.tmp*, C:\w\a.dxf.vde-*.tmp
            // and C:\w\a.dxf itself, ignoring each failed delete.
            if (string.IsNullOrWhiteSpace(outputPath)) return;
            try
            {
                string dir = Path.GetDirectoryName(Path.GetFullPath(outputPath)) ?? "";
                string name = Path.GetFileName(outputPath);
                if (dir.Length == 0 || name.Length == 0 || !Directory.Exists(dir)) return;
                foreach (string f in Directory.GetFiles(dir, name + ".vitengine-*.tmp*"))
                {
                    try { File.Delete(f); } catch { }
                }
                foreach (string f in Directory.GetFiles(dir, name + ".vde-*.tmp"))
                {
                    try { File.Delete(f); } catch { }
                }
                try { if (File.Exists(outputPath)) File.Delete(outputPath); } catch { }
            }
            catch { }
        }

        private EngineHostResult RunCore(string expectedOutput, string verb, string[] args)
        {
            try
            {
                HostRunResult run = _runner.Run(BuildStartInfo(verb, args), _timeoutMs);
                if (run.TimedOut)
                {
                    return new EngineHostResult(-1, true,
                        string.Format("engine host {0} timed out after {1}s", verb, _timeoutMs / 1000), LastJsonLine(run.StdOut));
                }

                string json = LastJsonLine(run.StdOut);
                string error = EngineHostJson.GetString(json, "error");
                // The JSON error field wins; the first line of stderr is used only when that field
                // is missing or blank.
                if (string.IsNullOrWhiteSpace(error)) error = FirstLine(run.StdErr);

                if (run.ExitCode != EngineHostExitCodes.Ok)
                    return new EngineHostResult(run.ExitCode, false, error, json);

                // An exit of 0 without the expected file is reported as WriteFailed.
                if (expectedOutput != null && !File.Exists(expectedOutput))
                    return new EngineHostResult(EngineHostExitCodes.WriteFailed, false,
                        "engine host " + verb + " exited 0 but wrote no output", json);

                return new EngineHostResult(EngineHostExitCodes.Ok, false, null, json);
            }
            catch (Exception ex)
            {
                // A failure to start the process, such as a missing executable, is mapped to
                // LoadFailed with empty JSON instead of being rethrown.
                return new EngineHostResult(EngineHostExitCodes.LoadFailed, false,
                    "engine host start failed: " + ex.GetType().Name + ": " + ex.Message, "");
            }
        }

        public ProcessStartInfo BuildStartInfo(string verb, params string[] args)
        {
            StringBuilder sb = new StringBuilder(verb);
            foreach (string a in args)
            {
                sb.Append(' ');

                // Arguments beginning with "--" are passed as raw flags; everything else, such as
                // a path containing spaces, goes through HostArgs.Quote.
                sb.Append(a.StartsWith("--", StringComparison.Ordinal) ? a : HostArgs.Quote(a));
            }

            return new ProcessStartInfo(_hostExe, sb.ToString())
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = Path.GetDirectoryName(_hostExe) ?? "",
            };
        }

        private static string LastJsonLine(string stdout)
        {
            if (string.IsNullOrEmpty(stdout)) return "";
            string[] lines = stdout.Replace("\r\n", "\n").Split('\n');
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                string t = lines[i].Trim();
                // Scans from the end so the last qualifying line wins over earlier log lines; a
                // line qualifies only if, once trimmed, it starts with { and ends with }.
                if (t.Length > 1 && t[0] == '{' && t[t.Length - 1] == '}') return t;
            }
            return "";
        }

        private static string FirstLine(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            string t = s.Trim();
            int cut = t.IndexOfAny(new[] { '\r', '\n' });
            return cut < 0 ? t : t.Substring(0, cut);
        }
    }
}
