using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Garvavel.Core.Dwg
{
    /// <summary>
    /// Pre-flight for the AccoreConsole pipeline.
    ///
    /// A console run that pops a startup dialog is indistinguishable from a hang until the
    /// timeout fires. The probe runs ONE scripted <c>QUIT</c>, so a console that shows an
    /// alert or fails to start is reported quickly.
    ///
    /// The verdict is built from the signals of <c>ConsoleTailClassifier</c> plus the exit code.
    /// </summary>
    public static class AccoreProbe
    {
        /// <summary>Generous: AccoreConsole cold-starts the AutoCAD core.</summary>
        private const int TimeoutMs = 20000;

        /// <summary>Console paths that already passed a probe.</summary>
        private static readonly HashSet<string> Passed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Guards Passed only. Two first-time probes of the same path can both run the console.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Classifier over an already-captured console tail. An alert signal in the tail wins
        /// over the exit code.
        /// </summary>
        public static AccoreProbeResult Classify(int exitCode, long ms, string consoleText)
        {
            string[] signals = Diagnostics.ConsoleTailClassifier.Classify(consoleText);
            foreach (string s in signals)
            {
                if (s == "acad_alert")
                {
                    return new AccoreProbeResult(AccoreProbeResult.Alert, exitCode, ms);
                }
            }

            if (exitCode != 0)
            {
                return new AccoreProbeResult(AccoreProbeResult.StartupFailed, exitCode, ms);
            }

            return new AccoreProbeResult(AccoreProbeResult.Ok, exitCode, ms);
        }

        /// <summary>
        /// Run one QUIT probe on <paramref name="consolePath"/>.
        /// </summary>
        public static AccoreProbeResult Run(string consolePath)
        {
            if (string.IsNullOrWhiteSpace(consolePath))
            {
                return new AccoreProbeResult(AccoreProbeResult.Inconclusive, -1, 0);
            }

            lock (Gate)
            {
                // Success is cached for the process lifetime. Failures are never cached, so a
                // failing console is re-probed on every call.
                if (Passed.Contains(consolePath))
                {
                    return new AccoreProbeResult(AccoreProbeResult.Ok, 0, 0);
                }
            }

            string script = Path.Combine(Path.GetTempPath(),
                "vit_probe_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".scr");
            try
            {
                // The ".scr" script file is executed by the "/s" argument.
                File.WriteAllText(script, "QUIT\r\n", new ASCIIEncoding());

                var psi = new ProcessStartInfo(consolePath)
                {
                    Arguments              = "/s \"" + script + "\"",
                    UseShellExecute        = false,
                    WorkingDirectory       = Path.GetDirectoryName(consolePath) ?? string.Empty,
                    CreateNoWindow         = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError  = true
                };
                // The child gets a sanitized PATH instead of inheriting this process's PATH
                // unchanged.
                psi.EnvironmentVariables["PATH"] = DwgReverseService.SanitizeAccorePath(
                    Environment.GetEnvironmentVariable("PATH"), out _);

                // The last 40 console lines.
                var ring = new LinkedList<string>();
                object ringLock = new object();

                var sw = Stopwatch.StartNew();
                using (var p = Process.Start(psi))
                {
                    // Process.Start can return null without throwing. That is reported as
                    // inconclusive, not as a failure.
                    if (p == null)
                    {
                        return Log(new AccoreProbeResult(AccoreProbeResult.Inconclusive, -1, 0), "");
                    }

                    // Both streams feed one ring, so stdout and stderr lines interleave in arrival
                    // order.
                    DataReceivedEventHandler onData = (s, e) =>
                    {
                        Push(ring, ringLock, e.Data);
                    };
                    p.OutputDataReceived += onData;
                    p.ErrorDataReceived  += onData;
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();

                    // A timeout is inconclusive rather than failed, because a dialog and a slow
                    // cold start look the same here.
                    if (!p.WaitForExit(TimeoutMs))
                    {
                        try { p.Kill(); } catch { /* already gone */ }
                        return Log(new AccoreProbeResult(AccoreProbeResult.Inconclusive, -1, sw.ElapsedMilliseconds), "");
                    }
                    // The parameterless wait returns only after the redirected streams reach EOF.
                    // Without it the tail could miss the final lines.
                    p.WaitForExit(); // flush the async handlers before classifying
                    string captured;
                    lock (ringLock) { captured = string.Join("\n", ring); }
                    sw.Stop();

                    AccoreProbeResult r = Classify(p.ExitCode, sw.ElapsedMilliseconds, captured);
                    // Only an Ok verdict is cached. Alerts and startup failures are re-checked
                    // next time.
                    if (r.Code == AccoreProbeResult.Ok)
                    {
                        lock (Gate) { Passed.Add(consolePath); }
                    }
                    return Log(r, string.Join(",", Diagnostics.ConsoleTailClassifier.Classify(captured)));
                }
            }
            catch (Exception e)
            {
                // Any failure here, such as writing the script or starting the process, is
                // inconclusive, and the log gets the exception type name.
                return Log(new AccoreProbeResult(AccoreProbeResult.Inconclusive, -1, 0), e.GetType().Name);
            }
            finally
            {
                try { File.Delete(script); } catch { /* best-effort */ }
            }
        }

        private static AccoreProbeResult Log(AccoreProbeResult r, string tail)
        {
            try
            {
                State.GarvavelLog.Write("accore.probe",
                    "code=" + r.Code + " exit=" + r.ExitCode + " ms=" + r.Ms +
                    (tail.Length > 0 ? " tail=" + tail : ""));
            }
            catch { /* logging must never affect the verdict */ }
            return r;
        }

        private static void Push(LinkedList<string> ring, object ringLock, string line)
        {
            // Lines empty after normalization are skipped, so the 40 slots hold only meaningful
            // output.
            line = Diagnostics.ConsoleTailClassifier.Normalize(line);
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            lock (ringLock)
            {
                ring.AddLast(line.Trim());
                // The cap keeps memory bounded for chatty consoles. Only the last 40 lines reach
                // the classifier.
                if (ring.Count > 40)
                {
                    ring.RemoveFirst();
                }
            }
        }
    }
}
