/*
 * Runs the engine host the way EngineHostClient does and checks its exit codes and JSON line for a
 * wrong argument count, a missing source, an unsupported version, a plan that does not parse, and
 * the licence gate. Every test except the usage one swaps in InProcessHostRunner, which calls the
 * host's Main by reflection in this process with Console.Out captured. The gate therefore counts
 * uses in the three in-memory trial places that the constructor installs. Dispose clears that
 * static override, and the shared "licensing" collection keeps these tests from running alongside
 * the other licensing tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Garvavel.Core.Dwg;
using Garvavel.Core.Dwg.Engine;
using Garvavel.Core.Licensing;
using Garvavel.Tests.Licensing;
using Xunit;

namespace Garvavel.Tests.Engine
{
    /// <summary>
    /// The engine host as Core's EngineHostClient runs it: exit codes and the JSON line. Verbs that
    /// pass the host's licence gate run it in this process, so the gate reads the test's trial
    /// places and never the machine's.
    /// </summary>
    [Collection("licensing")]
    public class EngineHostTests : IDisposable
    {
        /// <summary>
        /// The path resolves next to the test binaries. The usage test starts this as a real
        /// process, while the in-process runner reads only the arguments built for it.
        /// </summary>
        private static readonly string HostExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, EngineHostClient.HostExeName);
        private readonly LicensingSandbox _box = new LicensingSandbox();
        private readonly string _dir;

        public EngineHostTests()
        {
            _dir = _box.Dir;
            // This is a static override, so Dispose must clear it or later tests would count uses
            // in these memory places instead of the real ones.
            TrialStore.PlacesOverride = new ITrialPlace[] { new TrialMemoryPlace("appdata"), new TrialMemoryPlace("hkcu"), new TrialMemoryPlace("programdata") };
        }

        public void Dispose()
        {
            TrialStore.PlacesOverride = null;
            _box.Dispose();
        }

        private string F(string name) => Path.Combine(_dir, name);

        /// <summary>
        /// The 120000 ms timeout is passed through, but InProcessHostRunner never reads it.
        /// </summary>
        private EngineHostClient Client() => new EngineHostClient(HostExe, new InProcessHostRunner(), 120000);

        /// <summary>Runs the host's Main with the arguments EngineHostClient built, stdout captured.</summary>
        private sealed class InProcessHostRunner : IHostProcessRunner
        {
            private static readonly MethodInfo Main = Assembly.Load("Garvavel.DwgEngine.Host")
                .GetType("Garvavel.DwgEngine.Host.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);

            public HostRunResult Run(ProcessStartInfo psi, int timeoutMs)
            {
                // Splits the command line back into arguments: a double-quoted run becomes one
                // argument without its quotes, and each other whitespace-free run becomes another.
                // For example, dxfout "C:\x\no such.dwg" out.dxf gives three arguments.
                string[] args = Regex.Matches(psi.Arguments, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                    .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
                var stdout = new StringWriter();
                TextWriter console = Console.Out;
                // Console.Out is process-wide, so the finally puts the old writer back even if
                // Main throws; Main's int return value becomes the exit code.
                Console.SetOut(stdout);
                try { return new HostRunResult((int)Main.Invoke(null, new object[] { args }), false, stdout.ToString(), ""); }
                finally { Console.SetOut(console); }
            }
        }

        /// <summary>
        /// Records whether EngineReverseService reached its fallback reverser.
        /// </summary>
        private sealed class RecordingFallback : IDwgReverser
        {
            public bool Called;
            public DwgReverseResult Reverse(string dwgPath, string tempDir = null) { Called = true; return new DwgReverseResult(dwgPath, 0, 0, null, "fallback"); }
        }

        [Fact]
        public void Wrong_argument_count_is_usage()
        {
            // dxfout gets only one path here, while the other tests call it with a source and an
            // output.
            var run = new ProcessHostRunner().Run(new EngineHostClient(HostExe).BuildStartInfo("dxfout", F("only-one.dwg")), 120000);
            Assert.Equal(EngineHostExitCodes.Usage, run.ExitCode);
            Assert.StartsWith("usage:", EngineHostJson.GetString(run.StdOut.Trim(), "error"));
        }

        [Fact]
        public void Missing_source_is_input_missing()
        {
            var r = Client().DxfOut(F("no such.dwg"), F("out.dxf"));
            Assert.Equal(EngineHostExitCodes.InputMissing, r.ExitCode);
            Assert.Equal("input_missing", r.Name);
            Assert.False(File.Exists(F("out.dxf")));
        }

        [Fact]
        public void Version_the_engine_does_not_edit_is_refused_as_unsupported()
        {
            // Writes an AC1015 header followed by 200 zero bytes; the spaces in the file names
            // pass through the quoting and the argument split.
            File.WriteAllBytes(F("a b.dwg"), Encoding.ASCII.GetBytes("AC1015").Concat(new byte[200]).ToArray());
            File.WriteAllText(F("plan.txt"), "VITPLAN 1\n1F\tT\t=abc\t-\t-\t-\t-\t-\t-\n");
            var r = Client().Apply(F("a b.dwg"), F("plan.txt"), F("a b.out.dwg"));
            Assert.Equal(EngineHostExitCodes.Unsupported, r.ExitCode);
            Assert.True(r.Refused);
            Assert.Contains("AC1015", r.Error);
            Assert.Equal("apply", EngineHostJson.GetString(r.Json, "verb"));
            Assert.False(File.Exists(F("a b.out.dwg")));
        }

        [Fact]
        public void Plan_that_does_not_parse_is_bad_plan_and_leaves_no_output()
        {
            File.WriteAllBytes(F("in.dwg"), Ac18FileBuilder.Build(new byte[] { 0x40, 0x10, 0x01 }));
            File.WriteAllText(F("plan.txt"), "VITPLAN 1\n1F\tX\t=abc\t-\t-\t-\t-\t-\t-\n");
            var r = Client().Apply(F("in.dwg"), F("plan.txt"), F("out.dwg"));
            Assert.Equal(EngineHostExitCodes.BadPlan, r.ExitCode);
            Assert.Contains("kind 'X'", r.Error);
            Assert.False(File.Exists(F("out.dwg")));
        }

        [Fact]
        public void An_exhausted_trial_is_refused_before_the_engine_and_Core_does_not_fall_back()
        {
            // Uses up every trial use so the gate has none left.
            for (int i = 0; i < LicenseManager.TrialLimit; i++) TrialStore.Increment();
            File.WriteAllBytes(F("in.dwg"), Ac18FileBuilder.Build(new byte[] { 0x40, 0x10, 0x01 }));

            var r = Client().DxfOut(F("in.dwg"), F("out.dxf"));
            Assert.Equal(EngineHostExitCodes.NotLicensed, r.ExitCode);   // the engine would have answered unsupported
            Assert.Equal("trial_exhausted", EngineHostJson.GetString(r.Json, "detail"));

            var fallback = new RecordingFallback();
            // The same refusal goes through EngineReverseService: the error carries the
            // not_licensed name, the fallback is never tried, and the count stays at TrialLimit.
            var fix = new EngineReverseService(Client(), new DxfTextReverser(), fallback).Reverse(F("in.dwg"));
            Assert.Contains("[not_licensed]", fix.Error);
            Assert.False(fallback.Called);
            Assert.Equal(LicenseManager.TrialLimit, TrialStore.Load());
        }

        [Fact]
        public void With_uses_left_the_run_reaches_the_engine_and_a_failed_run_gives_its_use_back()
        {
            TrialStore.Increment();
            File.WriteAllBytes(F("in.dwg"), Ac18FileBuilder.Build(new byte[] { 0x40, 0x10, 0x01 }));

            var r = Client().DxfOut(F("in.dwg"), F("out.dxf"));
            // The built file reaches the engine, which answers Unsupported. No trial_committed
            // flag is set and the count stays at 1, so the failed run did not keep its use.
            Assert.Equal(EngineHostExitCodes.Unsupported, r.ExitCode);
            Assert.Null(EngineHostJson.GetBool(r.Json, "trial_committed"));
            Assert.Equal(1, TrialStore.Load());
        }
    }
}
