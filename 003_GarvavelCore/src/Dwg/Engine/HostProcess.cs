using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Garvavel.Core.Dwg.Engine
{
    /// <summary>Raw outcome of one host process run.</summary>
    public sealed class HostRunResult
    {
        public HostRunResult(int exitCode, bool timedOut, string stdOut, string stdErr)
        {
            ExitCode = exitCode;
            TimedOut = timedOut;
            StdOut = stdOut ?? "";
            StdErr = stdErr ?? "";
        }
        public int ExitCode { get; }
        public bool TimedOut { get; }
        public string StdOut { get; }
        public string StdErr { get; }
    }

    /// <summary>
    /// Runs the engine host, collecting STDOUT and STDERR independently. Those
    /// streams are drained asynchronously and never land on the pipeline's tell-stream.
    /// </summary>
    public sealed class ProcessHostRunner : IHostProcessRunner
    {
        public HostRunResult Run(ProcessStartInfo psi, int timeoutMs)
        {
            var stdout = new StringBuilder();
            var stderr = new StringBuilder();
            using (var p = new Process { StartInfo = psi })
            {
                p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (stdout) stdout.AppendLine(e.Data); };
                p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (stderr) stderr.AppendLine(e.Data); };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                // On timeout the exit code is -1 and TimedOut is true; the process is killed, with
                // up to ten seconds allowed for it to end.
                if (!p.WaitForExit(timeoutMs))
                {
                    try { p.Kill(); } catch { }
                    try { p.WaitForExit(10000); } catch { }
                    return new HostRunResult(-1, true, stdout.ToString(), stderr.ToString());
                }
                // The timed WaitForExit can return before the async output readers finish; the
                // untimed call waits for them so no late lines are lost.
                p.WaitForExit(); // settle the async streams after exit
                return new HostRunResult(p.ExitCode, false, stdout.ToString(), stderr.ToString());
            }
        }
    }

    /// <summary>
    /// Windows argument quoting for CreateProcess (the MSVCRT rule set, the same
    /// one .NET's own argv splitter inverts). Paths with spaces/parentheses - every card file
    /// name - MUST be quoted or the host reads a mangled path. The host's own scanner mirrors
    /// these rules (host-cs/Json.cs, pinned by its json-tests arg round-trips).
    /// </summary>
    public static class HostArgs
    {
        /// <summary>
        /// The argument is always wrapped in quotes. Backslashes are doubled only before a quote or
        /// the closing quote: a\"b becomes "a\\\"b", while C:\x\ becomes "C:\x\\".
        /// </summary>
        public static string Quote(string arg)
        {
            var sb = new StringBuilder("\"");
            int backslashes = 0;
            string s = arg ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // n backslashes before a quote become 2n+1, so the quote stays literal inside
                    // the argument.
                    sb.Append('\\', backslashes * 2 + 1).Append('"');
                }
                else
                {
                    sb.Append('\\', backslashes).Append(c);
                }
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2); // stray trailing backslashes
            sb.Append('"');
            return sb.ToString();
        }
    }

    /// <summary>
    /// The dom-plan-v1 bridge between the DXF dom pass and the host apply - a
    /// single-UTF-8 plan text whose fields are TAB-separated (no JSON string escaping on
    /// either side). Fields: handle, kind (M mtext / T text), value (=escaped | -),
    /// point10 (x,y,z round-trip | -), 71 | -, 72 | -, 73 | -, 74 | -, style (=escaped | -).
    /// Mirrored read-side by host-cs/PlanReader.cs, locked by the shared garvavel.plan.v1
    /// fixtures (both).
    /// </summary>
    public static class VitPlanFile
    {
        /// <summary>
        /// Parse rejects a plan whose first line, after an optional BOM, is not exactly this text.
        /// </summary>
        public const string Header = "VITPLAN 1";

        public static string Serialize(IEnumerable<DwgTextEdit> edits)
        {
            var sb = new StringBuilder();
            sb.Append(Header).Append('\n');
            foreach (var e in edits)
            {
                sb.Append(Escape(e.Handle)).Append('\t');
                sb.Append(e.IsMText ? 'M' : 'T').Append('\t');
                // The '=' prefix tells an empty value ("=") apart from an absent field ("-").
                sb.Append(e.HasValue ? '=' + Escape(e.Value) : "-").Append('\t');
                // The "R" format with invariant culture round-trips doubles exactly and always
                // uses '.' as the decimal mark, so ',' can split the coordinates.
                sb.Append(e.HasPoint10 ? Num(e.X10) + "," + Num(e.Y10) + "," + Num(e.Z10) : "-").Append('\t');
                sb.Append(e.Has71 ? Int(e.V71) : "-").Append('\t');
                sb.Append(e.Has72 ? Int(e.V72) : "-").Append('\t');
                sb.Append(e.Has73 ? Int(e.V73) : "-").Append('\t');
                sb.Append(e.Has74 ? Int(e.V74) : "-").Append('\t');
                sb.Append(e.HasStyleOverride ? '=' + Escape(e.StyleName) : "-").Append('\n');
            }
            return sb.ToString();
        }

        // Exactly 9 fields per row. The kind must be the single character M or T: the host's
        // reader (PlanReader.cs) throws on anything else and the engine's catch-all maps that to
        // bad_alloc [EXIT 6] indistinguishably from a real apply fault - so
        // a malformed plan must be rejected here before it reaches the boundary.
        private const int FieldCount = 9;
        private const string Absent = "-";

        /// <summary>Parses a dom-plan-v1 plan; throws FormatException on structural violations.</summary>
        public static List<DwgTextEdit> Parse(string text)
        {
            if (text == null) throw new FormatException("plan is null");
            // Blank lines, including the empty one after the final newline, are skipped below.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            if (lines.Length == 0 || lines[0].TrimStart('\uFEFF') != Header)
                throw new FormatException("plan header missing (expected '" + Header + "')");
            var edits = new List<DwgTextEdit>();
            for (int i = 1; i < lines.Length; i++)
            {
                var line = lines[i];
                if (line.Length == 0) continue;
                var f = line.Split('\t');
                if (f.Length != FieldCount)
                    throw new FormatException("plan line " + (i + 1) + ": expected " + FieldCount + " fields, got " + f.Length);
                var e = new DwgTextEdit { Handle = Unescape(f[0]), IsMText = f[1] == "M" };
                // The kind is checked after the edit is built; any kind other than M or T throws
                // before the edit is added.
                if (f[1] != "M" && f[1] != "T") throw new FormatException("plan line " + (i + 1) + ": kind '" + f[1] + "'");
                if (f[2] != Absent) { e.HasValue = true; e.Value = Unescape(Present(f[2], i)); }
                if (f[3] != Absent)
                {
                    var p = f[3].Split(',');
                    if (p.Length != 3) throw new FormatException("plan line " + (i + 1) + ": point '" + f[3] + "'");
                    e.HasPoint10 = true; e.X10 = Dbl(p[0], i); e.Y10 = Dbl(p[1], i); e.Z10 = Dbl(p[2], i);
                }
                if (f[4] != Absent) { e.Has71 = true; e.V71 = ParseInt(f[4], i); }
                if (f[5] != Absent) { e.Has72 = true; e.V72 = ParseInt(f[5], i); }
                if (f[6] != Absent) { e.Has73 = true; e.V73 = ParseInt(f[6], i); }
                if (f[7] != Absent) { e.Has74 = true; e.V74 = ParseInt(f[7], i); }
                if (f[8] != Absent) { e.HasStyleOverride = true; e.StyleName = Unescape(Present(f[8], i)); }
                edits.Add(e);
            }
            return edits;
        }

        /// <summary>A present text field is '=' + escaped content; a bare present value is illegal.</summary>
        private static string Present(string field, int i)
        {
            if (field.Length == 0 || field[0] != '=')
                throw new FormatException("plan line " + (i + 1) + ": text field '" + field + "'");
            return field.Substring(1);
        }

        private static string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        private static string Int(int v) => v.ToString(CultureInfo.InvariantCulture);
        private static double Dbl(string s, int i)
        {
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                throw new FormatException("plan line " + (i + 1) + ": number '" + s + "'");
            return v;
        }
        private static int ParseInt(string s, int i)
        {
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
                throw new FormatException("plan line " + (i + 1) + ": integer '" + s + "'");
            return v;
        }

        private static string Escape(string s)
        {
            // Tab, newline and backslash are escaped so a value can never split a field or a row.
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A lone trailing backslash is kept as it is; an unknown escape like \x becomes x.
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case '\\': sb.Append('\\'); break;
                    case 't': sb.Append('\t'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    default: sb.Append(n); break;
                }
            }
            return sb.ToString();
        }
    }
}
